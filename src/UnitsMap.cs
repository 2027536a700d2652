using System.Globalization;

namespace CadCore;

/// <summary>
/// DXF <c>INSUNITS</c> kodu → birim adı tablosu.
/// </summary>
public static class UnitsMap
{
    // Sıra = DXF INSUNITS index'i (Undefined=0, Inches=1 ...).
    private static readonly string[] Names =
    {
        "Undefined", "Inches", "Feet", "Miles", "Millimeters", "Centimeters", "Meters", "Kilometers",
        "Microinches", "Mils", "Yards", "Angstroms", "Nanometers", "Microns", "Decimeters", "Dekameters",
        "Hectometers", "Gigameters", "Astronomical", "LightYears", "Parsecs",
    };

    /// <summary>
    /// INSUNITS kodunu çözümle. 0 (Undefined) mm kabul edilir ve <c>FellBackToMillimeters</c>
    /// true döner; tablo dışındaki kod sayı olarak metne çevrilir.
    /// </summary>
    public static (string Name, bool FellBackToMillimeters) Resolve(int insUnits)
    {
        // Code 0 maps to the short "mm" rather than "Undefined", and the flag lets callers report
        // the assumption.
        if (insUnits == 0) return ("mm", true); // Undefined, mm varsayımı
        // The index must stay below the table length, so the name order has to match the code
        // numbering exactly.
        if (insUnits > 0 && insUnits < Names.Length) return (Names[insUnits], false);
        // Negative or unknown codes come back as plain invariant-culture digits, never as a name.
        return (insUnits.ToString(CultureInfo.InvariantCulture), false);
    }
}
