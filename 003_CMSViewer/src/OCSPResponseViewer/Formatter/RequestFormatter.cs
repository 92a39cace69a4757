/*
 * Declares an empty formatter class with a do-nothing constructor.
 */
namespace OCSPResponseViewer.Formatter
{
    class RequestFormatter
    {
        public RequestFormatter()
        {
        }
    }
}
