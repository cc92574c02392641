namespace ObreVia.Sign;

/// <summary>
/// A PKCS#11 hardware token attached to the machine, as seen through its middleware.
/// </summary>
/// <param name="ModulePath">The middleware's shared library.</param>
/// <param name="SerialNumber">The token's serial number.</param>
/// <param name="Label">The token's CKA_LABEL.</param>
/// <param name="Model">The manufacturer's model string.</param>
public sealed record Pkcs11Token(string ModulePath, string SerialNumber, string Label, string Model)
{
    /// <summary>What the picker shows: the label when there is one, else the model, else the serial.</summary>
    public string DisplayName => Label.Length > 0 ? Label : Model.Length > 0 ? Model : SerialNumber;
}
