using Godot;

namespace BrabeVio.App.UI.Chronique
{
    /// <summary>
    /// Construit les cadres partagés des fenêtres de dialogue modales et les bandeaux
    /// des écrans en plein écran. Applique aussi le style aux bandeaux d'écran déjà
    /// présents dans la scène, pour que la construction et le style soient les mêmes
    /// partout.
    /// </summary>
    internal static class ChroniqueDialogChrome
    {
        /// <summary>Hauteur d'un bandeau titre, en pixels.</summary>
        public const float TitleBandHeight = 44f;

        /// <summary>
        /// Cadre d'une fenêtre de dialogue modale : carte encadrée avec une marge d'un
        /// pixel, bandeau titre, filet de séparation puis corps avec ses marges. Le
        /// bouton de fermeture n'est ajouté que si <paramref name="onClose"/> n'est pas
        /// null. Renvoie la carte, le conteneur du contenu et le libellé du titre.
        /// </summary>
        public static (PanelContainer Card, VBoxContainer Content, Label Title) Build(
            string title, float width, System.Action? onClose = null)
        {
            var card = new PanelContainer { CustomMinimumSize = new Vector2(width, 0f) };
            card.AddThemeStyleboxOverride("panel", ChroniqueTheme.CreateWindowFrameBox());
            const int frameMargin = 1;
            var margins = new MarginContainer();
            foreach (string side in new[] { "left", "right", "top", "bottom" })
            {
                margins.AddThemeConstantOverride("margin_" + side, frameMargin);
            }
            card.AddChild(margins);
            var content = new VBoxContainer();
            // Zero separation stacks the band, the divider and the body with no gaps, so the
            // divider sits directly under the band.
            content.AddThemeConstantOverride("separation", 0);
            margins.AddChild(content);
            // The radius is the window corner radius (18) minus the frame margin, so 17 here;
            // changing frameMargin changes the header's corner radius too.
            var header = BuildTitleBand(title, onClose, ChroniqueTheme.WindowCornerRadius - frameMargin);
            content.AddChild(header.Band);
            // It is one pixel tall and ignores the mouse, so it never takes clicks meant for the
            // band or the body.
            var divider = new ColorRect { Color = ChroniqueTheme.HeaderLine, CustomMinimumSize = new Vector2(0f, 1f), MouseFilter = Control.MouseFilterEnum.Ignore };
            content.AddChild(divider);
            var body = new MarginContainer();
            body.AddThemeConstantOverride("margin_left", 26);
            body.AddThemeConstantOverride("margin_right", 26);
            body.AddThemeConstantOverride("margin_top", 20);
            body.AddThemeConstantOverride("margin_bottom", 22);
            content.AddChild(body);
            var contentBox = new VBoxContainer();
            contentBox.AddThemeConstantOverride("separation", 18);
            body.AddChild(contentBox);
            // Callers get the inner box, not the outer stack, so anything they add receives the
            // body margins and 18 pixel spacing.
            return (card, contentBox, header.Title);
        }

        /// <summary>
        /// Bandeau titre d'un écran en plein écran, ancré en haut de l'écran, avec
        /// son libellé et son filet inférieur nommé « HeaderLine ».
        /// </summary>
        public static (Panel Band, Label Title) BuildScreenBand(string title)
        {
            // Stop keeps clicks on the band from reaching controls underneath it.
            var band = new Panel { MouseFilter = Control.MouseFilterEnum.Stop };
            band.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopWide);
            // After the TopWide preset, this bottom offset fixes the band's height at 44 pixels.
            band.OffsetBottom = TitleBandHeight;
            band.CustomMinimumSize = new Vector2(0f, TitleBandHeight);
            var label = new Label { Text = title };
            label.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            label.OffsetLeft = 16f;
            band.AddChild(label);
            // StyleScreenBand finds the divider by this exact name, so renaming it leaves the line
            // uncoloured.
            var divider = new ColorRect { Name = "HeaderLine" };
            divider.MouseFilter = Control.MouseFilterEnum.Ignore;
            divider.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomWide);
            // With BottomWide anchors, a -1 top offset makes a one-pixel line along the bottom
            // edge.
            divider.OffsetTop = -1f;
            band.AddChild(divider);
            // Styling runs last and rewrites the left, right and top offsets to the one-pixel
            // inset.
            StyleScreenBand(band, label);
            return (band, label);
        }

        /// <summary>
        /// Style du bandeau d'un écran, construit en code ou déjà présent dans la
        /// scène : retrait d'un pixel, fond du bandeau, titre en police d'affichage
        /// de taille 20 avec ombre, et couleur du filet inférieur s'il existe.
        /// </summary>
        public static void StyleScreenBand(Panel band, Label title)
        {
            const int inset = 1;
            // Anchors are set explicitly so that bands placed in a scene also stretch to the full
            // width.
            band.AnchorLeft = 0f;
            band.AnchorRight = 1f;
            band.OffsetLeft = inset;
            band.OffsetRight = -inset;
            band.OffsetTop = inset;
            // 18 - 1 = 17, the same radius as the dialog header.
            band.AddThemeStyleboxOverride("panel", ChroniqueTheme.CreateWindowHeaderBox(ChroniqueTheme.WindowCornerRadius - inset));
            ChroniqueTheme.StyleLabel(title, 20, ChroniqueTheme.OnWood, ChroniqueTheme.Display);
            title.AddThemeColorOverride("font_shadow_color", ChroniqueTheme.HeaderLine with { A = 0.6f });
            title.AddThemeConstantOverride("shadow_offset_x", 0);
            title.AddThemeConstantOverride("shadow_offset_y", 1);
            // Without a child named HeaderLine, only the divider colour is skipped.
            if (band.GetNodeOrNull<ColorRect>("HeaderLine") is { } divider)
            {
                divider.Color = ChroniqueTheme.HeaderLine;
            }
        }

        private static (Control Band, Label Title) BuildTitleBand(string title, System.Action? onClose, int radius)
        {
            var band = new Panel
            {
                CustomMinimumSize = new Vector2(0f, TitleBandHeight),
                MouseFilter = Control.MouseFilterEnum.Stop,
            };
            band.AddThemeStyleboxOverride("panel", ChroniqueTheme.CreateWindowHeaderBox(radius));
            var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
            row.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
            // In a 44 pixel band, 6 pixels top and bottom leave a 32 pixel row, enough for the 28
            // pixel close button.
            row.OffsetLeft = 16;
            row.OffsetRight = -8;
            row.OffsetTop = 6;
            row.OffsetBottom = -6;
            row.AddThemeConstantOverride("separation", 10);
            band.AddChild(row);
            // ExpandFill takes the free width, which pushes the close button to the right end.
            var titleLabel = new Label
            {
                Text = title,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            };
            ChroniqueTheme.StyleLabel(titleLabel, 20, ChroniqueTheme.OnWood, ChroniqueTheme.Display);
            titleLabel.AddThemeColorOverride("font_shadow_color", ChroniqueTheme.HeaderLine with { A = 0.6f });
            titleLabel.AddThemeConstantOverride("shadow_offset_x", 0);
            titleLabel.AddThemeConstantOverride("shadow_offset_y", 1);
            row.AddChild(titleLabel);
            if (onClose is not null)
            {
                var close = new Button
                {
                    CustomMinimumSize = new Vector2(28f, 28f),
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                    TooltipText = "Fermer",
                };
                ChromeButtons.StyleClose(close);
                close.Pressed += () => onClose();
                row.AddChild(close);
            }
            return (band, titleLabel);
        }
    }
}
