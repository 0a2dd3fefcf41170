/*
 * Exercises the hub client through its Galrora.Hub.Interop surface and checks each result by
 * reading the files it leaves under <temp>/hub/<environment>/<hub id>/. xUnit builds a new
 * instance per test, so each test gets its own sender and a fresh temp folder for its input files.
 * Most tests sign in first, because uploads made before sign-in or after Close are expected to
 * report failure. The tests cover sign-in, text and file uploads with optional hex-encoded
 * content, state lookups, and keeping stage apart from production.
 */
using System;
using System.IO;
using System.Text;
using Galrora.Hub.Interop;
using TSS.Hub.Interop.ElectronicInvoicing.Model;
using Xunit;

public class InvoiceSenderTests : IDisposable
{
    /// <summary>
    /// A valid date written as a yyyyMMdd integer, the form the upload methods take.
    /// </summary>
    private const int Date = 20240115;
    private readonly InvoiceSender _sender = new InvoiceSender();
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose()
    {
        // Removes only the input files; whatever the sender stored under the hub folder stays
        // behind.
        Directory.Delete(_folder, true);
    }

    private static byte[] InHub(string environment, string hubId, string fileName)
    {
        return File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "hub", environment, hubId, fileName));
    }

    private string Write(string name, string text)
    {
        string path = Path.Combine(_folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Hex of the UTF-8 bytes, e.g. "note" becomes "6E6F7465"; this is the encoded form the sender
    /// is expected to decode.
    /// </summary>
    private static string Encrypted(string text)
    {
        return Convert.ToHexString(Encoding.UTF8.GetBytes(text));
    }

    private void SignIn()
    {
        Assert.True(_sender.Authenticate("user", "secret", "", "tests").Success);
    }

    /// <summary>
    /// The invoice text holds a non-ASCII character so the stored bytes show which encoding was
    /// used; a null attachment means none is sent.
    /// </summary>
    private UploadInvoiceResult Upload(int date, byte[] attachment = null)
    {
        return _sender.UploadInvoice("S", "T", "R", date, "1", "invoice.xml", "<Fattura>è</Fattura>", "note.pdf", ref attachment);
    }

    private UploadInvoiceResult UploadFile(string path, string fileName, string attachmentPath, int isAttachCrypted)
    {
        return _sender.UploadInvoiceFile("S", "T", "R", Date, "1", path, fileName, 0, attachmentPath, isAttachCrypted);
    }

    [Fact]
    public void Authenticate_AcceptsCredentials_AndRefusesAnEmptyPassword()
    {
        Assert.True(_sender.Authenticate("user", "secret", "", "tests").Success);
        var refused = _sender.Authenticate("user", "", "", "tests");
        Assert.False(refused.Success);
        Assert.False(string.IsNullOrEmpty(refused.ErrorMessage));
    }

    [Fact]
    public void UploadInvoice_SendsTheTextAsUtf8WithTheAttachment_AndFailsOnABadDateOrBeforeSignIn()
    {
        // Before sign-in the call is expected to return a failed result rather than throw.
        Assert.False(Upload(Date).Success);
        SignIn();
        byte[] attachment = { 1, 2, 3 };
        var result = Upload(Date, attachment);
        Assert.True(result.Success);
        Assert.Equal(Encoding.UTF8.GetBytes("<Fattura>è</Fattura>"), InHub("production", result.HubId, "invoice.xml"));
        Assert.Equal(attachment, InHub("production", result.HubId, "note.pdf"));
        // Month 13 is not a valid yyyyMMdd date, so the upload must fail.
        Assert.False(Upload(20241301).Success);
    }

    [Fact]
    public void UploadInvoiceFile_SendsPlainFilesUnchangedUnderTheGivenOrThePathsName_AndFailsForAMissingPath()
    {
        SignIn();
        string invoice = Write("plain.xml", "<Fattura/>"), attachment = Write("note.txt", "note");
        var named = UploadFile(invoice, "given.xml", attachment, 0);
        Assert.Equal("<Fattura/>", Encoding.UTF8.GetString(InHub("production", named.HubId, "given.xml")));
        Assert.Equal("note", Encoding.UTF8.GetString(InHub("production", named.HubId, "note.txt")));
        // With an empty file name the invoice is stored under the path's own name, plain.xml.
        var unnamed = UploadFile(invoice, "", null, 0);
        Assert.Equal("<Fattura/>", Encoding.UTF8.GetString(InHub("production", unnamed.HubId, "plain.xml")));
        var missing = UploadFile(Path.Combine(_folder, "missing.xml"), "", null, 0);
        Assert.False(missing.Success);
        Assert.Equal("Il documento non esiste.", missing.ErrorMessage);
    }

    [Fact]
    public void UploadInvoiceFile_DecryptsAMarkedFile_AndFlaggedFilesWithoutTheMarkerWhole()
    {
        SignIn();
        // The marker prefix decides decoding here: the invoice's own flag is 0, yet it is expected
        // back decoded, with the prefix gone. The attachment is decoded because its flag is 1.
        string invoice = Write("crypted.xml", "@825L3:)" + Encrypted("<Fattura>è</Fattura>"));
        string attachment = Write("note.txt", Encrypted("note"));
        var result = UploadFile(invoice, "", attachment, 1);
        Assert.Equal("<Fattura>è</Fattura>", Encoding.UTF8.GetString(InHub("production", result.HubId, "crypted.xml")));
        Assert.Equal("note", Encoding.UTF8.GetString(InHub("production", result.HubId, "note.txt")));
        // With the invoice flag set to 1 and no marker, the whole content is decoded.
        var flagged = _sender.UploadInvoiceFile("S", "T", "R", Date, "1", Write("flagged.xml", Encrypted("<Fattura/>")), "", 1, null, 0);
        Assert.Equal("<Fattura/>", Encoding.UTF8.GetString(InHub("production", flagged.HubId, "flagged.xml")));
    }

    [Fact]
    public void GetInvoiceState_GivesAnUploadedInvoicesState_AndFailsForAnUnknownHubId()
    {
        SignIn();
        Assert.Equal("Uploaded", _sender.GetInvoiceState(Upload(Date).HubId).State);
        Assert.False(_sender.GetInvoiceState(Guid.NewGuid().ToString("N")).Success);
    }

    [Fact]
    public void SwitchToStage_KeepsItsInvoicesApartFromProduction()
    {
        SignIn();
        _sender.SwitchToStage();
        var result = Upload(Date);
        Assert.Equal(Encoding.UTF8.GetBytes("<Fattura>è</Fattura>"), InHub("stage", result.HubId, "invoice.xml"));
        _sender.SwitchToProduction();
        // The production folder holds no entry for a hub id stored in stage, so the lookup fails.
        Assert.False(_sender.GetInvoiceState(result.HubId).Success);
    }

    [Fact]
    public void Close_EndsTheSession()
    {
        SignIn();
        _sender.Close();
        // After Close the upload fails, just as it does before sign-in.
        Assert.False(Upload(Date).Success);
    }
}
