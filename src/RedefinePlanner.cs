namespace CadCore;

/// <summary>
/// Blok yeniden tanımlama sözleşmesi: eski tanım, sabit bir ön ekle adlandırılmış bir yedek blok
/// kaydında tutulur (<see cref="PreviewLayer"/> önizleme katmanlarını nasıl işaretliyorsa öyle).
/// </summary>
public static class RedefinePlanner
{
    public const string BackupPrefix = "_AI_BACKUP_";

    /// <summary>Blok adları gibi büyük/küçük harf duyarsız.</summary>
    public static bool IsBackupRecord(string name) =>
        name.StartsWith(BackupPrefix, StringComparison.OrdinalIgnoreCase);
}
