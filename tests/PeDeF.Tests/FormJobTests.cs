/*
 * Covers form fields, signature fields, digital IDs and password protection, partly through the
 * static PdfFormService on raw bytes and partly through MainViewModel as the window uses it. The
 * shared Form bytes add a form to a one-page document with a text field, a checkbox, a choice
 * field and a radio group, read back by name after each change. Signing, ID and protection tests
 * write to unique files under the test home and reopen them to see what was stored.
 */
using Avalonia.Headless.XUnit;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using PeDeF.Core;
using PeDeF.ViewModels;
using PeDeF.Views;

namespace PeDeF.Tests;

/// <summary>J29–J36: forms, signatures and protection.</summary>
public class FormJobTests
{
    private static readonly byte[] Form = TestPdf.WithForm(TestPdf.Make([("Antrag", 100, 100)]));

    private static async Task<MainViewModel> LoadAsync(byte[] pdf)
    {
        var vm = new MainViewModel();
        Assert.True(await vm.LoadPdfAsync(TestPdf.Save(pdf), null, false));
        return vm;
    }

    [Fact]
    public void EveryKindOfFieldIsRead()
    {
        var fields = PdfFormService.ReadFields(Form).ToDictionary(f => f.Name);

        Assert.Equal(FormFieldKind.Text, fields["Name"].Kind);
        Assert.Equal(FormFieldKind.CheckBox, fields["Zustimmung"].Kind);
        // Choice and radio fields list their options in order; the radio group reads as one field
        // with two options.
        Assert.Equal(["DE", "AT"], fields["Land"].Options!);
        Assert.Equal(["Rot", "Blau"], fields["Farbe"].Options!);
        Assert.Equal(FormFieldKind.Radio, fields["Farbe"].Kind);
    }

    [AvaloniaFact]
    public async Task J29_ValuesSetOnThePageAreKeptAfterSaveAndReopen()
    {
        var vm = await LoadAsync(Form);
        var areas = vm.Pages[0].FormAreas;

        Assert.True(await vm.SetFormTextAsync(areas.First(a => a.FieldName == "Name"), "Erika"));
        Assert.True(await vm.SetFormCheckAsync(vm.Pages[0].FormAreas.First(a => a.FieldName == "Zustimmung"), true));
        Assert.True(await vm.SetFormChoiceAsync(vm.Pages[0].FormAreas.First(a => a.FieldName == "Land"), "AT"));
        // A radio group has one area per option, so the area for "Blau" is picked by its option
        // and not by the field name.
        Assert.True(await vm.SetFormChoiceAsync(vm.Pages[0].FormAreas.First(a => a.Option == "Blau"), "Blau"));
        var saved = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".pdf");
        // Saving through the session and reading the file back shows the values reached the
        // written PDF and not only the view model.
        vm.Session!.Save(saved);

        var fields = PdfFormService.ReadFields(File.ReadAllBytes(saved)).ToDictionary(f => f.Name);
        Assert.Equal("Erika", fields["Name"].Text);
        Assert.True(fields["Zustimmung"].Checked);
        Assert.Equal("AT", fields["Land"].Text);
        Assert.Equal("Blau", fields["Farbe"].Text);
    }

    [Fact]
    public void J30_TheFormIsFilledAtOnceAndAPlainDocumentSaysItHasNone()
    {
        // Texts and checkbox states are filled in one call and the radio choice is set separately;
        // each call returns new bytes.
        var filled = PdfFormService.FillFields(Form, new Dictionary<string, string> { ["Name"] = "Max" },
            new Dictionary<string, bool> { ["Zustimmung"] = true });
        filled = PdfFormService.SetChoice(filled, "Farbe", "Rot");

        var fields = PdfFormService.ReadFields(filled).ToDictionary(f => f.Name);
        Assert.Equal(("Max", true, "Rot"), (fields["Name"].Text, fields["Zustimmung"].Checked, fields["Farbe"].Text));
        // The checkbox's widgets sit under /Kids; every one must carry the /Yes appearance state,
        // so the box looks checked on each.
        var boxes = PdfReader.Open(new MemoryStream(filled), PdfDocumentOpenMode.Import).AcroForm!.Fields["Zustimmung"]!.Elements.GetArray("/Kids")!;
        Assert.All(boxes.Elements, box => Assert.Equal("/Yes", ((PdfDictionary)((PdfReference)box).Value).Elements.GetName("/AS")));
        // A value that is not among the radio options is refused with ArgumentException, and
        // filling a document with no form throws InvalidOperationException.
        Assert.Throws<ArgumentException>(() => PdfFormService.SetChoice(Form, "Farbe", "Grün"));
        Assert.Throws<InvalidOperationException>(() => PdfFormService.FillFields(TestPdf.Make([]),
            new Dictionary<string, string>(), new Dictionary<string, bool>()));
    }

    [AvaloniaFact]
    public async Task J32_ASignatureFieldIsAddedAndATinyOneRefused()
    {
        var vm = await LoadAsync(TestPdf.Make([]));

        // The new field reads back as an unsigned signature area; the same call with the last two
        // arguments shrunk to 0.01 and 0.005 throws.
        Assert.True(await vm.EditAsync(s => s.AddSignatureField(0, 0.1, 0.5, 0.3, 0.06)));
        var area = Assert.Single(PdfFormService.ReadAreas(vm.Session!.CurrentBytes));
        Assert.Equal((FormFieldKind.Signature, false), (area.Kind, area.Signed));
        Assert.ThrowsAny<Exception>(() => vm.Session.AddSignatureField(0, 0.1, 0.5, 0.01, 0.005));
    }

    [AvaloniaFact]
    public async Task J33_J35_AFileSignedBehindTheCheckIsReportedValidInThePanel()
    {
        var store = new DigitalIdStore(Path.Combine(TestPdf.Home, "ids-" + Guid.NewGuid()));
        var id = store.CreateSelfSigned(new DigitalIdRequest("Max Muster"), "pw");
        var vm = await LoadAsync(TestPdf.Make([("Vertrag", 100, 100)]));
        var target = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".pdf");

        // SignToFile writes a signed copy to the target using the ID's bytes and password; loading
        // that file fills the signature panel with the reason given here.
        vm.Session!.SignToFile(target, store.Read(id), "pw", new SignatureInfo(Reason: "Freigabe"));
        Assert.True(await vm.LoadPdfAsync(target, null, false));

        var item = Assert.Single(vm.Signatures);
        Assert.True(item.Valid);
        Assert.Equal("Signiert von Max Muster", item.Title);
        Assert.Equal("Freigabe", item.Details);
    }

    [Fact]
    public void J34_DigitalIdsAreCreatedImportedAndDeleted()
    {
        var store = new DigitalIdStore(Path.Combine(TestPdf.Home, "ids-" + Guid.NewGuid()));
        // The store creates a self-signed ID protected by the password, and its bytes are written
        // out as a .pfx to be imported again.
        var created = store.CreateSelfSigned(new DigitalIdRequest("Erika", Country: "DE"), "pw");
        var pfx = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".pfx");
        File.WriteAllBytes(pfx, store.Read(created));

        // Importing with a wrong password throws and adds nothing, so the right one leaves two
        // IDs: the created one and its import.
        Assert.ThrowsAny<Exception>(() => store.Import(File.ReadAllBytes(pfx), "falsch"));
        store.Import(File.ReadAllBytes(pfx), "pw");
        Assert.Equal(2, store.List().Count);
        store.Delete(created);
        Assert.Single(store.List());
        // Deleting a record whose path points outside the store is refused, even though the same
        // ID was deleted from inside it.
        Assert.Throws<UnauthorizedAccessException>(() => store.Delete(created with { Path = pfx }));
    }

    [AvaloniaFact]
    public async Task J36_ASavedCopyAsksForItsPasswordAndKeepsItsPermissions()
    {
        var vm = await LoadAsync(TestPdf.Make([("Geheim", 100, 100)]));
        // The first password opens the file and the second grants rights; the permissions forbid
        // changes.
        Assert.True(vm.SetProtection(new PdfProtection("auf", "rechte", new PdfPermissions(Modify: false))));
        var target = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".pdf");
        vm.Session!.Save(target);

        Assert.True(new PdfSecurityService().IsEncrypted(target));
        // Without a password the saved file does not load.
        Assert.False(await new MainViewModel().LoadPdfAsync(target, null, false));
        var reopened = new MainViewModel();
        Assert.True(await reopened.LoadPdfAsync(target, "auf", false));
        // Opened with the open password alone, the document is restricted and refuses edits; a
        // copy saved then stays encrypted, and unlocking with the rights password makes it
        // editable.
        Assert.True(reopened.IsRestricted);
        Assert.False(reopened.EnsureEditable());
        var copy = Path.Combine(TestPdf.Home, Guid.NewGuid() + ".pdf");
        reopened.Session!.SaveCopy(copy);
        Assert.True(new PdfSecurityService().IsEncrypted(copy));
        Assert.True(await reopened.UnlockAsync("rechte"));
        Assert.True(reopened.EnsureEditable());
    }
}
