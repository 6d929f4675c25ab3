/*
 * Defines an application exception whose only constructor takes a message string.
 */
namespace Server.Controllers.Exceptions
{
    public class ImportException : System.ApplicationException
    {
        public ImportException(string message) : base(message) { }
    }
}
