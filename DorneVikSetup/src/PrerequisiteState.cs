/*
 * Possible outcomes of a prerequisite check: ready, missing or warning.
 */
namespace DorneVik.Setup;

public enum PrerequisiteState { Ready, Missing, Warning }
