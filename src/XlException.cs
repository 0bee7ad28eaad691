/*
 * Wraps an XL driver status in an exception, keeping it in Status so callers can check which error
 * occurred.
 */
namespace XlDeviceAccess.Vtp
{
    public enum XlStatus : short
    {
        XL_ERR_HW_NOT_PRESENT = 129
    }

    public class XlException : Exception
    {
        public XlException(XlStatus status)
            : base($"XL driver error {status}")
        {
            Status = status;
        }

        public XlStatus Status { get; }
    }
}
