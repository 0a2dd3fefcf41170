// Plays a legacy COM client: creates the object, binds to IInvoiceSender and sends one invoice file to
// the stage hub.
using System;
using Galrora.Hub.Interop;

if (args.Length < 3)
{
    Console.WriteLine("usage: dotnet run --project example -- USER PASSWORD INVOICE [ATTACHMENT]");
    return 2;
}

IInvoiceSender sender = new InvoiceSender();
var signIn = sender.Authenticate(args[0], args[1], "", "Galrora.Hub.Interop example");
Console.WriteLine(signIn.Success ? "Sign-in: ok" : "Sign-in refused: " + signIn.ErrorMessage);
sender.SwitchToStage();
var upload = sender.UploadInvoiceFile("IT01234567890", "IT01234567890", "0000000",
    int.Parse(DateTime.Now.ToString("yyyyMMdd")), "1", args[2], "", 0, args.Length > 3 ? args[3] : null, 0);
Console.WriteLine(upload.Success ? "Upload: ok, hub id " + upload.HubId : "Upload failed: " + upload.ErrorMessage);
var state = sender.GetInvoiceState(upload.HubId);
Console.WriteLine(state.Success ? "State: " + state.State : "State: " + state.ErrorMessage);
sender.Close();
return upload.Success ? 0 : 1;
