using System;
using System.IO;
using System.Text;
using Galrora.Hub.Interop;
using TSS.Hub.Interop.ElectronicInvoicing.Model;
using Xunit;

public class InvoiceSenderTests
{
    private const int Date = 20240115;
    private readonly InvoiceSender _sender = new InvoiceSender();

    private static byte[] InHub(string environment, string hubId, string fileName)
    {
        return File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "hub", environment, hubId, fileName));
    }

    private void SignIn()
    {
        Assert.True(_sender.Authenticate("user", "secret", "", "tests").Success);
    }

    private UploadInvoiceResult Upload(int date, byte[] attachment = null)
    {
        return _sender.UploadInvoice("S", "T", "R", date, "1", "invoice.xml", "<Fattura>è</Fattura>", "note.pdf", ref attachment);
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
        Assert.False(Upload(Date).Success);
        SignIn();
        byte[] attachment = { 1, 2, 3 };
        var result = Upload(Date, attachment);
        Assert.True(result.Success);
        Assert.Equal(Encoding.UTF8.GetBytes("<Fattura>è</Fattura>"), InHub("production", result.HubId, "invoice.xml"));
        Assert.Equal(attachment, InHub("production", result.HubId, "note.pdf"));
        Assert.False(Upload(20241301).Success);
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
        Assert.False(_sender.GetInvoiceState(result.HubId).Success);
    }

    [Fact]
    public void Close_EndsTheSession()
    {
        SignIn();
        _sender.Close();
        Assert.False(Upload(Date).Success);
    }
}
