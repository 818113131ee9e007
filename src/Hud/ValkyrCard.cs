/*
 * Replaces a native Valkyr customization panel with a card that shows the same title, headings,
 * colour swatches and sliders. Tick follows the current native panel, rereads its layout every
 * half second and shows the card only when the read succeeds. While the card shows, the native
 * panel is hidden through a CanvasGroup. Each slider bar writes into its native slider, and Tick
 * copies native values and swatch colours back every frame. Read decides whether the panel can be
 * mirrored and rebuilds the rows through Build only when the set of sliders changes.
 */
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // Mirrors a native Valkyr customization panel.
    //
    // The title and labels are copied from the native panel, its sliders become our slider bars
    // that drive the native ones, and the native panel is faded out while the card shows.
    public sealed class ValkyrCard
    {
        private readonly RectTransform _card;
        private readonly TextMeshProUGUI _title;
        private GameObject _native;
        private CanvasGroup _nativeGroup;   // hides the native panel without deactivating it
        private bool _on;
        private bool _read;
        private float _readAt;

        private const float W = 340f;
        private const float Pad = 22f;
        private const float Inner = 296f;

        /// <summary>
        /// The card starts inactive and 200 tall, and Build resizes its height to fit the rows.
        /// </summary>
        public ValkyrCard( RectTransform root, float top )
        {
            _card = Ui.TR(root, "valkyr", 48f, top, W, 200f );
            Ui.Panel( _card, Skin.Sliced( 48, Styles.Glass78, -1 ), Styles.Glass78, false );
            _title = Ui.Text(
                Ui.TL(_card, "t", Pad, 18f, Inner, 30f ),
                TextStyle.Display( Pad, Palette.Gold, 3f ) );
            _title.textWrappingMode = TextWrappingModes.NoWrap;
            _card.gameObject.SetActive( false );
        }

        public bool Shown
        {
            get { return _on; }
        }

        public RectTransform Card
        {
            get { return _card; }
        }

        public void Tick( PlayerCustomizaton pc, bool want )
        {
            GameObject native = want ? Valkyr.NativePanel( pc ) : null;
            // A panel change restores the old panel first, then clears the signature and the read
            // timer so the new panel is read and built right away.
            if( native != _native )
            {
                Release();
                _native = native;
                _sig = int.MinValue;
                _readAt = 0f;
                _read = false;
            }
            // Rereads are throttled to every 0.5 seconds of unscaled time, so they still run while
            // the game is paused.
            if( native && Time.unscaledTime >= _readAt )
            {
                _readAt = Time.unscaledTime + 0.5f;
                _read = Read( native );
            }
            // The card needs a panel that is active in the hierarchy and whose last read
            // succeeded; otherwise the native panel is shown at full alpha.
            bool show = native && native.activeInHierarchy && _read;
            if( show != _on )
            {
                _on = show;
                _card.gameObject.SetActive( show );
            }
            if( _native )
            {
                if( !_nativeGroup )
                {
                    _nativeGroup = _native.GetComponent<CanvasGroup>() ?? _native.AddComponent<CanvasGroup>();
                }
                // fade it out rather than deactivating it
                float wanted = show ? 0f : 1f;
                if( _nativeGroup.alpha != wanted )
                {
                    _nativeGroup.alpha = wanted;
                }
                // Raycasts are blocked only while the native panel is visible, so clicks reach the
                // card instead of the hidden controls.
                if( _nativeGroup.blocksRaycasts == show )
                {
                    _nativeGroup.blocksRaycasts = !show;
                }
            }
            if( !show )
            {
                return;
            }
            for( int i = 0; i < _rows.Count; i++ )
            {
                Row r = _rows[ i ];
                if( r.Bar != null && r.Native )
                {
                    // Runs every shown frame, so changes made on the native side appear in the
                    // bars.
                    r.Bar.Set( r.Native.value );
                }
                if( r.Swatch && r.NativeSwatch && r.Swatch.color != r.NativeSwatch.color )
                {
                    // mirror the native swatch colour
                    r.Swatch.color = r.NativeSwatch.color;
                }
            }
        }

        public void Hide()
        {
            if( _on )
            {
                _on = false;
                _card.gameObject.SetActive( false );
            }
            Release();
        }

        private void Release()
        {
            if( _nativeGroup )
            {
                // Leaves the CanvasGroup on the panel but returns it to fully visible and
                // clickable.
                _nativeGroup.alpha = 1f;
                _nativeGroup.blocksRaycasts = true;
            }
            _nativeGroup = null;
            _native = null;
        }

        private sealed class Row
        {
            public RectTransform Root;
            public TextMeshProUGUI Label;
            public SliderBar Bar;
            public Slider Native;
            public Image Swatch;
            public Image NativeSwatch;
        }

        private readonly List<Row> _rows = new List<Row>( 16 );
        private readonly List<Item> _items = new List<Item>( 32 );
        private readonly List<Slider> _sliders = new List<Slider>( 16 );
        private readonly List<TMP_Text> _texts = new List<TMP_Text>( 32 );
        private readonly List<Image> _images = new List<Image>( 32 );
        private int _sig = int.MinValue;

        private bool Read( GameObject native )
        {
            _sliders.Clear();
            _texts.Clear();
            _images.Clear();
            // a panel without sliders stays native
            native.GetComponentsInChildren( false, _sliders );
            if( _sliders.Count == 0 )
            {
                return false;
            }
            // so does a panel with buttons
            if( native.GetComponentInChildren<Button>( false ) )
            {
                return false;
            }
            int sig = _sliders.Count;
            for( int i = 0; i < _sliders.Count; i++ )
            {
                // The signature is built from the count and each slider's instance id, so the same
                // slider objects mean the same layout and the existing rows are kept.
                sig = sig * 31 + _sliders[ i ].GetInstanceID();
            }
            if( sig == _sig )
            {
                return true;
            }
            _sig = sig;
            native.GetComponentsInChildren( false, _texts );
            native.GetComponentsInChildren( false, _images );
            Build( native.transform );
            return true;
        }

        private sealed class Item
        {
            public float Y;
            public TMP_Text Text;
            public Slider Slider;
            public Image Swatch;
        }

        private static float Y( Transform t, Transform root )
        {
            // The result is the vertical position in the panel's local space, where a larger value
            // is higher.
            return root.InverseTransformPoint( t.position ).y;
        }

        private void Build( Transform root )
        {
            _items.Clear();
            for( int i = 0; i < _sliders.Count; i++ )
            {
                _items.Add( new Item { Y = Y( _sliders[ i ].transform, root ), Slider = _sliders[ i ] } );
            }
            // each slider owns the label level with it; the remainder are headings. The title is
            // the topmost heading.
            TMP_Text title = null;
            float tY = float.MinValue;
            for( int i = 0; i < _texts.Count; i++ )
            {
                TMP_Text t = _texts[ i ];
                if( string.IsNullOrEmpty( t.text ) || t.GetComponentInParent<Slider>() )
                {
                    continue; // slider value readouts and empty groups are not rows
                }
                float y = Y( t.transform, root );
                Item owner = null;
                for( int s = 0; s < _items.Count; s++ )
                {
                    // A text becomes a slider's label when it is within 12 units vertically of a
                    // slider that has no label yet. The first such slider in list order takes it.
                    if( _items[ s ].Slider != null && _items[ s ].Text == null && Mathf.Abs( _items[ s ].Y - y ) < 12f )
                    {
                        owner = _items[ s ];
                        break;
                    }
                }
                if( owner != null )
                {
                    owner.Text = t;
                }
                else if( y > tY )
                {
                    if( title != null )
                    {
                        _items.Add( new Item { Y = tY, Text = title } );
                    }
                    title = t;
                    tY = y;
                }
                else
                {
                    _items.Add( new Item { Y = y, Text = t } );
                }
            }
            // swatch images belong to a heading
            for( int i = 0; i < _images.Count; i++ )
            {
                Image img = _images[ i ];
                // Only images named swatch are attached, and each goes to at most one heading.
                if( img.name != "swatch" )
                {
                    continue;
                }
                float y = Y( img.transform, root );
                Item owner = null;
                for( int k = 0; k < _items.Count; k++ )
                {
                    Item it = _items[ k ];
                    // its row is the nearest heading at or above it
                    if( it.Slider == null && it.Text && it.Y >= y && ( owner == null || it.Y < owner.Y ) )
                    {
                        owner = it;
                    }
                }
                if( owner != null )
                {
                    owner.Swatch = img;
                }
            }
            // Sorting by descending height lays rows out top to bottom, in the order the native
            // panel shows them.
            _items.Sort( delegate( Item a, Item b ) { return b.Y.CompareTo( a.Y ); } );
            _title.text = title ? title.text : "";

            for( int i = 0; i < _rows.Count; i++ )
            {
                // Old rows are destroyed before new ones are built, so a rebuild never keeps rows
                // from a previous layout.
                Object.Destroy( _rows[ i ].Root.gameObject );
            }
            _rows.Clear();

            TextStyle label = TextStyle.SemiBold( 13f, Palette.Ash, 3f );
            TextStyle value = TextStyle.Medium( 15f, Palette.Linen );
            // rebuilt from the top down each time; the card auto-sizes to what we put in it
            float top = 62f;
            for( int i = 0; i < _items.Count; i++ )
            {
                Item it = _items[ i ];
                Row row = new Row();
                if( it.Slider == null )
                {
                    // a group heading
                    if( i > 0 )
                    {
                        top += 8f; // an extra breath before a new group; the heading itself sits close to its controls
                    }
                    row.Root = Ui.TL(_card, "h" + i, Pad, top, Inner, Pad );
                    row.Label = Ui.Text( Ui.Stretch(row.Root, "t", 0f ), label );
                    row.Label.text = ( it.Text ? it.Text.text : "" ).ToUpperInvariant();
                    if( it.Swatch )
                    {
                        // small colour chip just after the centred heading
                        float tw = Ui.Measure( row.Label, row.Label.text ).x;
                        // Inner / 2 is 148, so the chip starts 10 units past the right edge of the
                        // centred heading text. For a 100-wide heading it sits at 208.
                        RectTransform chip = Ui.TL(row.Root, "sw", 148f + tw * 0.5f + 10f, 3f, 16f, 16f );
                        Ui.Img( chip, null, Palette.Brass55 );
                        row.Swatch = Ui.Img( Ui.Stretch(chip, "c", -2f ), null, it.Swatch.color );
                        row.NativeSwatch = it.Swatch;
                    }
                    top += 28f;
                }
                else
                {
                    Slider native = it.Slider;
                    row.Root = Ui.TL(_card, "r" + i, Pad, top, Inner, 46f );
                    row.Label = Ui.Text( Ui.TL(row.Root, "l", 0f, 0f, Inner, 20f ), value, TextAlignmentOptions.Left );
                    row.Label.text = it.Text ? it.Text.text : "";
                    row.Native = native;
                    row.Bar = new SliderBar(
                        row.Root, "bar", Inner, native.minValue, native.maxValue,
                        delegate( float v ) { if( native ) native.value = v; } );
                    row.Bar.Root.anchoredPosition = new Vector2( 0f, -24f );
                    row.Bar.Set( native.value );
                    top += 56f;
                }
                _rows.Add( row );
            }
            // The height is the final layout position plus 16. For example, a heading and two
            // sliders take top from 62 to 90, 146 and 202, giving a height of 218.
            _card.sizeDelta = new Vector2( W, top + Pad - 6f );
        }
    }
}
