// Stand-in for the hub library's client and its hub, which can't be had here. The hub's work is done on
// this machine: it keeps each environment's invoices under <temp>/hub/<environment>/<hub id>/, the invoice
// under its file name and the attachment, when there is one, under its own.
using System;
using System.IO;
using TSS.Hub.Interop.ElectronicInvoicing.Model;
using TSS.Hub.Model.Interop;

namespace TSS.Hub.Interop.ElectronicInvoicing.Clients
{
    public class InvoiceSender
    {
        private string _folder = HubFolder("production");
        private bool _signedIn;

        private static string HubFolder(string environment)
        {
            return Path.Combine(Path.GetTempPath(), "hub", environment);
        }

        /// <summary>A plain sign-in stand-in: any non-empty user name and password are accepted.</summary>
        public AuthenticationResult Authenticate(string username, string password, string securityToken, string applicationName)
        {
            _signedIn = !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password);
            return new AuthenticationResult
            {
                Success = _signedIn,
                ErrorMessage = _signedIn ? null : "User name and password are required."
            };
        }

        public UploadInvoiceResult UploadInvoice(
            string senderId,
            string transmitterId,
            string recipientId,
            DateTime documentDate,
            string documentNumber,
            string fileName,
            ref byte[] bytesFile,
            string fileAttachementName,
            ref byte[] bytesAttachement)
        {
            if (!_signedIn)
            {
                throw new InvalidOperationException("Not signed in.");
            }

            string hubId = Guid.NewGuid().ToString("N");
            string folder = Directory.CreateDirectory(Path.Combine(_folder, hubId)).FullName;
            File.WriteAllBytes(Path.Combine(folder, fileName), bytesFile);
            if (bytesAttachement != null)
            {
                File.WriteAllBytes(Path.Combine(folder, fileAttachementName), bytesAttachement);
            }

            return new UploadInvoiceResult { Success = true, HubId = hubId };
        }

        public InvoiceStateResult GetInvoiceState(string hubId)
        {
            if (!_signedIn)
            {
                return new InvoiceStateResult { ErrorMessage = "Not signed in." };
            }

            if (string.IsNullOrEmpty(hubId) || !Directory.Exists(Path.Combine(_folder, hubId)))
            {
                return new InvoiceStateResult { ErrorMessage = "Invoice not found: " + hubId };
            }

            return new InvoiceStateResult { Success = true, State = "Uploaded" };
        }

        public void SwitchToStage()
        {
            _folder = HubFolder("stage");
        }

        public void SwitchToProduction()
        {
            _folder = HubFolder("production");
        }

        public void Close()
        {
            _signedIn = false;
        }
    }
}
