namespace Backpack.UI
{
    /// <summary>Ícones da interface, na ordem de PixelArt.IconData.</summary>
    internal enum UiIcon
    {
        Close,
        Check,
        Back,
        Slots,
        Sword,
    }

    /// <summary>Cores de botão, na ordem dos tipos em Ui.EnsureTextures.</summary>
    internal enum ButtonKind
    {
        Green,
        Blue,
        Red,
        Gold,
        Dark,
    }
}
