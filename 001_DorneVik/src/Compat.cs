// net48 lacks a few newer BCL members that the code calls and Polyfill does not supply.
// Each is given here with the behaviour of the API it stands for, and nothing more.
namespace DorneVik;

internal static class Compat
{
}
