using Net.Pkcs11Interop.Common;

namespace ObreVia.Sign;

/// <summary>
/// RSASSA-PSS parameters in the form <c>CKM_RSA_PKCS_PSS</c> takes them.
/// </summary>
internal readonly record struct PssParameters(CKM Hash, CKG Mgf, ulong SaltLength);
