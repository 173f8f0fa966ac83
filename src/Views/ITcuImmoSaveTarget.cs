using ElreRo.Desktop.TcuImmo;

namespace ElreRo.Desktop.Views;

/// <summary>
/// Where TCU immobilizer results are written.
/// </summary>
public interface ITcuImmoSaveTarget
{
    /// <summary>
    /// The outcome separates a user cancelling from a failed write.
    /// </summary>
    TcuImmoSaveOutcome SaveJson(TcuImmoExport.TcuImmoResultFile file);

    /// <summary>
    /// The caller chooses the EEPROM file name; the JSON save takes none.
    /// </summary>
    TcuImmoSaveOutcome SaveEeprom(string fileName, TcuImmoEepromFile file);
}
