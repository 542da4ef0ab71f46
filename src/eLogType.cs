/*
 * Kinds of log line: plain, warning and error.
 */
namespace NetworkLibrary
{
    public enum eLogType
    {
        TYPE_LOG = 0,
        TYPE_WARN,
        TYPE_ERROR
    }
}
