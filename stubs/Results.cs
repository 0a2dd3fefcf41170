// Stand-in for the results of the hub library TSS.Hub.Interop.ElectronicInvoicing: each tells whether the
// call succeeded and, when not, why.
using System;

namespace TSS.Hub.Model.Interop
{
    public class AuthenticationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}

namespace TSS.Hub.Interop.ElectronicInvoicing.Model
{
    public class UploadInvoiceResult
    {
        public UploadInvoiceResult()
        {
        }

        public UploadInvoiceResult(Exception ex)
        {
            ErrorMessage = ex.Message;
        }

        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>The id that the hub gave the invoice.</summary>
        public string HubId { get; set; }
    }

    public class InvoiceStateResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string State { get; set; }
    }
}
