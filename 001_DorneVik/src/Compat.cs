// net48 lacks a few newer BCL members that the code calls and Polyfill does not supply.
// Each is given here with the behaviour of the API it stands for, and nothing more.
namespace DorneVik;

internal static class Compat
{
    extension(TimeSpan span)
    {
        public double TotalMicroseconds => span.Ticks / 10.0;
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
