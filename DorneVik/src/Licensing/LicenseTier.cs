/*
 * Three licence tiers; Free is the zero value, so an unset tier reads as Free.
 */
namespace DorneVik.Licensing;

public enum LicenseTier { Free, Pro, Elite }
