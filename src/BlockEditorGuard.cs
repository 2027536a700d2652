namespace CadCore;

/// <summary>
/// Blok editöründeyken (BEDIT) çizim yazan araçları REDDETME mantığı.
///
/// Bu modda yazılan değişiklik model space'te doğar ve kullanıcı onu ekranda göremez;
/// bu yüzden işlem yapılmaz, bir hata sonucu döndürülür.
/// </summary>
public static class BlockEditorGuard
{
    /// <summary>Bu araç ADLARI çizim yazar; listede olmayan araç guarded değil.</summary>
    private static readonly HashSet<string> Writes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Draw",
        "AutoDimension",
        "DefineBlock",
        "RedefineBlock",
        "InsertBlocks",
        "DeleteEntities",
        "ModifyEntities",
        "EditGeometry",
        "SetBlockProperties",
        "ManageLayers",
        "PurgeUnused",
    };

    /// <summary>
    /// Null or whitespace names are never guarded; matching ignores case, so "draw" is guarded too.
    /// </summary>
    public static bool IsGuarded(string? command) => !string.IsNullOrWhiteSpace(command) && Writes.Contains(command);

    /// <summary>Blok editöründe değilse ya da araç guarded değilse null (= çalıştır); aksi hâlde reddetme sonucu.</summary>
    public static object? Rejection(string? command, bool blockEditorOpen)
    {
        // Returning null means run the tool; editor closed or non-writing tools always pass.
        if (!blockEditorOpen || !IsGuarded(command)) return null;
        // The refusal keeps the usual status/error shape so callers treat it like any other tool
        // error.
        return new
        {
            status = "error",
            error = "AutoCAD şu anda BLOK EDİTÖRÜNDE (BEDIT). Bu moddayken çizime yazılan değişiklik model space'te doğar ve kullanıcı onu EKRANDA GÖREMEZ — onay isteyip boş ekrana baktırmamak için işlem yapılmadı. Kullanıcıdan blok editöründen çıkmasını iste (BCLOSE), sonra tekrar dene. Amacın blok TANIMINI değiştirmekse: tanım düzenleme yeteneği yok; geometriyi get_block_definition ile okuyup define_block ile YENİ ADLA bir varyant türet.",
            blockEditorOpen = true,
        };
    }
}
