using Godot;

namespace BrabeVio.App.UI.Chronique;

/// <summary>
/// Placeholder container a Chronique component sets a custom <see cref="Texture"/> on
/// (from a parent page's export) — shows its <see cref="SlotId"/> as a faint label until one is set.
/// </summary>
public partial class ChroniqueImageSlot : PanelContainer
{
    private TextureRect _image = null!;
    private Label _placeholder = null!;

    /// <summary>Identifies which slot this is, to whichever page wired it up.</summary>
    [Export] public string SlotId { get; set; } = string.Empty;

    [Export] public Texture2D? Texture { get; set; }

    /// <summary>Fill the slot (cropped) instead of fitting it whole — for photo backdrops.</summary>
    [Export] public bool Fill { get; set; }

    /// <summary>Drop the placeholder frame (for images already framed by themselves).</summary>
    [Export] public bool Frameless { get; set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Only filled images need clipping, since cover stretching overflows the slot.
        ClipContents = Fill;
        AddThemeStyleboxOverride("panel", Frameless
            ? new StyleBoxEmpty()
            : ChroniqueTheme.CreateBox(ChroniqueTheme.Surface2, ChroniqueTheme.BorderSoft, radius: 10, borderWidth: 1, contentMargin: 4));

        // IgnoreSize lets the texture shrink to the slot instead of forcing the slot up to the
        // image's pixel size.
        _image = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = Fill ? TextureRect.StretchModeEnum.KeepAspectCovered : TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps, MouseFilter = MouseFilterEnum.Ignore };
        _image.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_image);

        _placeholder = new Label { Text = SlotId, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = MouseFilterEnum.Ignore };
        _placeholder.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        ChroniqueTheme.StyleLabel(_placeholder, fontSize: 13, color: ChroniqueTheme.InkMuted, font: ChroniqueTheme.Vt323, alignment: HorizontalAlignment.Center);
        AddChild(_placeholder);

        // Applies any texture set before the slot was ready, including the exported one.
        SetTexture(Texture);
    }

    /// <summary>Replace the displayed image at runtime (and swap back to the placeholder label when null).</summary>
    public void SetTexture(Texture2D? texture)
    {
        // The value is stored before the readiness check so a texture set before the slot is ready
        // is still shown once it becomes ready.
        Texture = texture;
        if (_image is null || _placeholder is null)
            return;
        _image.Texture = texture;
        // Exactly one of image and label is visible; null brings the label back.
        _image.Visible = texture is not null;
        _placeholder.Visible = texture is null;
    }
}
