/*
 * Exposes an invoice-sending client to COM callers by wrapping one instance of the library client
 * created per object. The two upload methods turn a YYYYMMDD integer into a DateTime and hand byte
 * content to the wrapped client. One reads the invoice and an optional attachment from disk and
 * decrypts them through a native routine when flagged or marked; the other takes the invoice as a
 * string. Any exception in an upload becomes an UploadInvoiceResult instead of reaching the COM
 * caller. The other members pass straight through, so an environment switch applies to later calls
 * on the same object.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using TSS.Hub.Interop.ElectronicInvoicing.Clients;
using TSS.Hub.Interop.ElectronicInvoicing.Model;
using TSS.Hub.Model.Interop;

namespace Galrora.Hub.Interop
{
    /// <summary>
    /// Declares the native decryption entry point used by DecryptFile, with strings marshalled as
    /// ANSI.
    /// </summary>
    internal static class TSCrypto
    {
        /// <summary>
        /// Returns the decrypted length when the output buffer is null, and fills the buffer when
        /// one is supplied.
        /// </summary>
        [DllImport("TSCRST32.dll", EntryPoint = "TSDecryptText", CharSet = CharSet.Ansi)]
        public static extern uint TSDecryptText(string cryptText, uint lenIn, StringBuilder text);
    }


    /// <summary>
    /// The fixed interface GUID and dual interface type let COM clients bind early or late to the
    /// same members.
    /// </summary>
    [Guid("FAE1161A-2CD6-8A4A-A6DB-D65FF6F5A15E"),
    InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IInvoiceSender
    {
        AuthenticationResult Authenticate(string username, string password, string securityToken, string applicationName);

        UploadInvoiceResult UploadInvoiceFile(
            string senderId,
            string transmitterId,
            string recipientId,
            int documentDateYYYYMMDD,
            string documentNumber,
            string pathfileName,
            string fileName,
            int isFileCrypted,
            string pathfileAttachementName,
            int isAttachCrypted);

        UploadInvoiceResult UploadInvoice(
            string senderId,
            string transmitterId,
            string recipientId,
            int documentDateYYYYMMDD,
            string documentNumber,
            string fileName,
            string bytesFile,
            string fileAttachementName,
            ref byte[] bytesAttachement);

        InvoiceStateResult GetInvoiceState(string hubId);

        void SwitchToStage();
        void SwitchToProduction();
        void Close();
    }

    /// <summary>
    /// ClassInterfaceType.None together with ComDefaultInterface means COM callers see only the
    /// members of IInvoiceSender.
    /// </summary>
    [Guid("D4E17DE8-1B17-2B44-479A-2BC363379C99"),
	ProgId("Galrora.Hub.Interop"),
    ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(IInvoiceSender))]
	public class InvoiceSender : IInvoiceSender
    {
        /// <summary>
        /// The single wrapped client that every method delegates to, so its state carries across
        /// calls.
        /// </summary>
        private readonly TSS.Hub.Interop.ElectronicInvoicing.Clients.InvoiceSender _invoice;

        /// <summary>
        /// Compares the leading bytes of a file with the marker; zero means they match.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int memcmp(byte[] b1, byte[] b2, long count);

        public InvoiceSender()
        {
            _invoice = new TSS.Hub.Interop.ElectronicInvoicing.Clients.InvoiceSender();
        }

        /// <summary>
        /// The file is required; the attachment is read only when the main file exists and the
        /// attachment path is non-empty and exists.
        /// </summary>
        public UploadInvoiceResult UploadInvoiceFile(
            string senderId,
            string transmitterId,
            string recipientId,
            int documentDateYYYYMMDD,
            string documentNumber,
            string pathfileName,
            string fileName,
            int isFileCrypted,
            string pathfileAttachementName,
            int isAttachCrypted)
        {
            byte[] bytesFile = null;
            byte[] bytesAttachement = null;
            // Defaults to today's date, kept when the given date falls outside the accepted range.
            int year = DateTime.Now.Year, month = DateTime.Now.Month, day = DateTime.Now.Day;
            UploadInvoiceResult result;

            try
            {
                // For example, 20240315 gives year 2024, month (20240315 - 20240000) / 100 = 3 and
                // day 315 - 300 = 15. An impossible month or day makes the DateTime constructor
                // throw, and the catch turns that into a result.
                if (documentDateYYYYMMDD > 0 && documentDateYYYYMMDD < 29991231)
                {
                    year = documentDateYYYYMMDD / 10000;
                    month = (documentDateYYYYMMDD - year * 10000) / 100;
                    day = ((documentDateYYYYMMDD - year * 10000) - month * 100);
                }

                // A missing or empty path jumps to the else branch and throws, so the caller gets
                // an error result rather than an upload with no content.
                if (!string.IsNullOrEmpty(pathfileName) && File.Exists(pathfileName))
                {
                    bytesFile = File.ReadAllBytes(pathfileName);
                    // Check file for crypting magic code
                    int lenMagiccode = Encoding.UTF8.GetByteCount("@825L3:)");
                    int res = memcmp(bytesFile, Encoding.UTF8.GetBytes("@825L3:)"), lenMagiccode);
                    // The file is decrypted when the caller says it is encrypted or when it starts
                    // with the marker. The marker, when present, is skipped before decrypting.
                    if (isFileCrypted != 0 || res == 0) {
                        bytesFile = DecryptFile(bytesFile.Skip(res == 0 ? lenMagiccode : 0).ToArray());
                    }

                    if (!string.IsNullOrEmpty(pathfileAttachementName) && File.Exists(pathfileAttachementName))
                    {
                        bytesAttachement = File.ReadAllBytes(pathfileAttachementName);
                        res = memcmp(bytesAttachement, Encoding.UTF8.GetBytes("@825L3:)"), lenMagiccode);
                        if (isAttachCrypted != 0 || res == 0) {
                            bytesAttachement = DecryptFile(bytesAttachement.Skip(res == 0 ? lenMagiccode : 0).ToArray());
                        }
                    }

                    // When no fileName is given, the name part of pathfileName is sent instead.
                    result = _invoice.UploadInvoice(
                        senderId,
                        transmitterId,
                        recipientId,
                        new DateTime(year, month, day),
                        documentNumber,
                        string.IsNullOrEmpty(fileName) ? Path.GetFileName(pathfileName) : fileName,
                        ref bytesFile,
                        Path.GetFileName(pathfileAttachementName),
                        ref bytesAttachement);
                }
                else
                {
                    throw new Exception("Il documento non esiste.");
                }
            }
            catch (Exception ex)
            {
                // Wraps the exception in the result so COM clients get a return value rather than
                // a raised error.
                result = new UploadInvoiceResult(ex);
            }

            return result;
        }

        /// <summary>
        /// Takes the invoice as a string and sends its UTF-8 bytes, with no decryption step; the
        /// attachment is passed through unchanged by reference.
        /// </summary>
        public UploadInvoiceResult UploadInvoice(
            string senderId,
            string transmitterId,
            string recipientId,
            int documentDateYYYYMMDD,
            string documentNumber,
            string fileName,
            string xmlFile,
            string fileAttachementName,
            ref byte[] bytesAttachement)
        {
            int year = DateTime.Now.Year, month = DateTime.Now.Month, day = DateTime.Now.Day;
            UploadInvoiceResult result;

            try
            {
                // Same decoding as in UploadInvoiceFile, falling back to today for values outside
                // the range.
                if (documentDateYYYYMMDD > 0 && documentDateYYYYMMDD < 29991231)
                {
                    year = documentDateYYYYMMDD / 10000;
                    month = (documentDateYYYYMMDD - year * 10000) / 100;
                    day = ((documentDateYYYYMMDD - year * 10000) - month * 100);
                }

                // A null xmlFile makes GetBytes throw, which ends up as an error result.
                var bytesFile = Encoding.UTF8.GetBytes(xmlFile);

                result = _invoice.UploadInvoice(
                    senderId,
                    transmitterId,
                    recipientId,
                    new DateTime(year, month, day),
                    documentNumber,
                    fileName,
                    ref bytesFile,
                    fileAttachementName,
                    ref bytesAttachement);
            }
            catch (Exception e)
            {
                result = new UploadInvoiceResult(e);
            }

            return result;
        }

        /// <summary>
        /// Unlike the upload methods, these pass-throughs do not catch exceptions.
        /// </summary>
        public AuthenticationResult Authenticate(string username, string password, string securityToken, string applicationName)
        {
            return _invoice.Authenticate(username, password, securityToken, applicationName);
        }

        public InvoiceStateResult GetInvoiceState(string hubId)
        {
            return _invoice.GetInvoiceState(hubId);
        }

        /// <summary>
        /// Changes the target environment of the shared client for the calls that follow.
        /// </summary>
        public void SwitchToStage()
        {
            _invoice.SwitchToStage();
        }

        public void SwitchToProduction()
        {
            _invoice.SwitchToProduction();
        }

        public void Close()
        {
            _invoice.Close();
        }

        /// <summary>
        /// Calls the native routine twice: first to learn the output size, then to fill a buffer
        /// sized to that length.
        /// </summary>
        private byte[] DecryptFile(byte[] bytesFile)
        {
            StringBuilder sb = new StringBuilder();
            // The encrypted bytes are decoded as UTF-8 text because the native routine takes a
            // string.
            string sourceString = Encoding.UTF8.GetString(bytesFile);
            uint decryptedLength = TSCrypto.TSDecryptText(sourceString, (uint)bytesFile.Length, null);
            // The capacity must be set before the second call so the native code has room to write
            // the decrypted text.
            sb.Capacity = (int)decryptedLength;
            TSCrypto.TSDecryptText(sourceString, (uint)bytesFile.Length, sb);

            // The decrypted text is re-encoded as UTF-8 so both upload paths hand the client bytes
            // in the same encoding.
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
    }
}
