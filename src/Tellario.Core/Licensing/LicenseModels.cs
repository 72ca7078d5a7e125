/*
 * License states, and the three outcomes a license verification can report.
 */
namespace Tellario.Core.Licensing;

public enum LicenseStatus { Free, Pro, Expired }
public enum VerifyOutcome { Valid, Invalid, Offline }
