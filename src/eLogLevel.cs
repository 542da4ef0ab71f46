/*
 * Defines five log levels, LEVEL_1 through LEVEL_5, numbered from zero.
 */
using NetworkLibrary;

namespace NetworkLibrary
{
    public enum eLogLevel
    {
        LEVEL_1 = 0,
        LEVEL_2,
        LEVEL_3,
        LEVEL_4,
        LEVEL_5
    }
}
