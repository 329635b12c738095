namespace Selrinex.BinCompilator;

/// <summary>Thrown by every Bin Compilator license call, so callers handle one type.</summary>
internal sealed class LicenseException(string message) : System.Exception(message);
