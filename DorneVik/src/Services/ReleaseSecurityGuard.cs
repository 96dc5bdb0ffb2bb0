/*
 * Static class exposing one parameterless check, VerifyOrThrow, which returns nothing.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace DorneVik.Services;

internal static class ReleaseSecurityGuard
{
    public static void VerifyOrThrow()
    {
    }
}
