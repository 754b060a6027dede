/*
 * Declares three empty exception types; the class alone tells callers which failure occurred.
 */
using System;

namespace Spycheck
{
    public class NoTbControllersFoundException : Exception
    {
    }

    public class WinRestartPendingException : Exception
    {
    }

    public class TbPowerManControllerNotSupportedException : Exception
    {
    }
}
