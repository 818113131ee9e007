/*
 * Reskins native UI under a root transform in place. Apply swaps wood panel and button sprites,
 * scrollbar handles and tracks for our skin, and moves label colours onto the palette. A hidden
 * Mark component keeps each GameObject from being skinned twice. Fonts swaps label fonts by size,
 * Glass turns one image into the glass panel, and Unmark removes the marks so a later Apply skins
 * again.
 */
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // Restyles native panels: wood panels, buttons and scrollbars get our skin, each component only
    // once (a Mark component records it), and label colours are brought onto the palette.
    public static class VanillaSkin
    {
        private sealed class Mark : MonoBehaviour
        {
        }

        private static bool Done( Component c )
        {
            // The mark sits on the GameObject, not on the component, so the first Done call for
            // any component there claims the whole object.
            if( c.GetComponent<Mark>() )
            {
                return true;
            }
            c.gameObject.AddComponent<Mark>();
            return false;
        }

        public static void Apply( Transform root )
        {
            if( !root || !Plugin.Styled )
            {
                return;
            }
            Canvas canvas = root.GetComponentInParent<Canvas>();
            if( canvas )
            {
                // Sliced sprites are built at the root canvas's reference pixels per unit, so
                // borders match this canvas's scale.
                Skin.Ppu = canvas.rootCanvas.referencePixelsPerUnit;
            }
            // every woodpanel piece and native button gets our skin
            Image[] imgs = root.GetComponentsInChildren<Image>( true );
            for( int i = 0; i < imgs.Length; i++ )
            {
                Image img = imgs[ i ];
                string name = img.sprite ? img.sprite.name : "";
                // Sprites are recognized by name: a woodpanel prefix gets the panel skin, and the
                // exact name button gets the button skin only when it sits with a Button
                // component.
                if( name.StartsWith( "woodpanel" ) && !Done( img ) )
                {
                    JotunnSkin.Panel( img );
                }
                else if( name == "button" )
                {
                    Button b = img.GetComponent<Button>();
                    if( b != null && !Done( img ) )
                    {
                        Button( b );
                    }
                }
            }
            Scrollbar[] bars = root.GetComponentsInChildren<Scrollbar>( true );
            for( int i = 0; i < bars.Length; i++ )
            {
                if( !Done( bars[ i ] ) )
                {
                    Scrollbar( bars[ i ] );
                }
            }
            // labels: large ones go gold, near-white ones parchment
            TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>( true );
            for( int i = 0; i < texts.Length; i++ )
            {
                TMP_Text t = texts[ i ];
                // The colour pass is not guarded by marks, so it runs again on every Apply.
                if( t.GetComponentInParent<Button>() )
                {
                    continue; // button labels carry their own colours
                }
                if( t.fontSize >= 26f )
                {
                    t.color = Palette.Gold;
                    continue;
                }
                // Only labels with all three channels above 0.9 are moved to parchment; coloured
                // labels keep their colour.
                if( t.color.r > 0.9f && t.color.g > 0.9f && t.color.b > 0.9f )
                {
                    t.color = Palette.Parchment;
                }
            }
        }

        // every label to our fonts: large ones (26 and up) take the display face, the rest the body
        // face; the font being replaced is handed to Fonts.Adopt first.
        public static void Fonts( Transform root )
        {
            if( !root )
            {
                return;
            }
            TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>( true );
            for( int i = 0; i < texts.Length; i++ )
            {
                TMP_Text t = texts[ i ];
                bool forum = t.fontSize >= 26f;
                TMP_FontAsset gen = forum ? LanlaNia.Theme.Fonts.Forum : LanlaNia.Theme.Fonts.Medium;
                // Fonts are replaced only when the target asset is loaded and differs, and the
                // shared material is set to the new font's own material so glyphs draw with the
                // right atlas.
                if( gen && t.font != gen )
                {
                    LanlaNia.Theme.Fonts.Adopt( t.font );
                    t.font = gen;
                    t.fontSharedMaterial = gen.material;
                }
            }
        }

        // forget the marks once our skin is gone, so a later style change redresses the panels
        public static void Unmark( Transform root )
        {
            if( !root )
            {
                return;
            }
            Mark[] ms = root.GetComponentsInChildren<Mark>( true );
            for( int i = 0; i < ms.Length; i++ )
            {
                // Object.Destroy takes effect at the end of the frame, so an Apply in the same
                // frame still finds these marks.
                Object.Destroy( ms[ i ] );
            }
        }

        public static void Glass( Image img )
        {
            // Marked images are left alone, so calling this again on an image does nothing.
            if( !img || Done( img ) )
            {
                return;
            }
            // 78% glass
            img.sprite = Skin.Sliced( 48, Styles.Glass78, 0 );
            img.type = Image.Type.Sliced;
            img.color = Color.white;
            img.material = null;
            JotunnSkin.Fit( img );
        }

        // a brass scrollbar handle
        private static readonly BoxStyle HandleStyle = new BoxStyle(
            4f, Palette.Brass, Palette.Clear, 0f );

        // a simple recessed track under each scrollbar
        private static readonly BoxStyle TrackStyle = new BoxStyle(
            4f, Palette.Black55, Palette.Clear, 0f );

        private static void Button( Button b )
        {
            // Jotunn's button skin, labels in parchment
            JotunnSkin.Button( b );
            TMP_Text[] labels = b.GetComponentsInChildren<TMP_Text>( true );
            for( int j = 0; j < labels.Length; j++ )
            {
                labels[ j ].color = Palette.Parchment;
            }
        }

        private static void Scrollbar( Scrollbar sb )
        {
            // With no transition, the Selectable no longer tints the handle on hover or press.
            sb.transition = Selectable.Transition.None;
            Image handle = sb.handleRect ? sb.handleRect.GetComponent<Image>()
                                         : sb.targetGraphic as Image;
            if( handle )
            {
                handle.sprite = Skin.Sliced( 16, HandleStyle, 0 );
                handle.type = Image.Type.Sliced;
                handle.color = Color.white;
                handle.material = null;
                // Resets any tint the canvas renderer already holds from an earlier transition.
                handle.canvasRenderer.SetColor( Color.white );
                JotunnSkin.Fit( handle );
            }
            // The track is the Image on the scrollbar's own GameObject, when it has one.
            Image track = sb.GetComponent<Image>();
            if( track )
            {
                track.sprite = Skin.Sliced( 16, TrackStyle, 0 );
                track.type = Image.Type.Sliced;
                track.color = Color.white;
                track.material = null;
                JotunnSkin.Fit( track );
            }
        }
    }
}
