/*
 * Bakes a head-shot sheet with one cell per Valkyr style, a few cells per frame. List reads the
 * current styles and resets the sheet only when their signature changes. Tick then waits a few
 * warm-up frames and, for each shot, builds the rig once, moves the player's renderers onto the
 * rig's private layer, and sets a style. It renders one cell, then restores the style, shadow
 * distance and layers. Stop tears down the rig and marks the sheet for rebaking, and Dispose also
 * frees the sheet.
 */
using System.Collections.Generic;
using LanlaNia.Core;
using LanlaNia.Mods;
using UnityEngine;

namespace LanlaNia.Hud
{
    // Renders each Valkyr style once into a sheet of head shots. For the shot the player's renderers
    // move onto a free layer that only a private camera and its lights see, then go back to their own.
    public sealed class ValkyrBake
    {
        public readonly HairBake.Sheet Sheet = new HairBake.Sheet();
        public readonly List<int> Styles = new List<int>( 24 );

        private readonly List<string> _labels = new List<string>( 24 );
        private readonly List<Light> _lights = new List<Light>( 3 );
        private readonly List<Renderer> _rends = new List<Renderer>( 32 );
        private readonly List<int> _layers = new List<int>( 32 );
        private int _sig = int.MinValue;
        private int _layer = -1;

        public bool List( PlayerCustomizaton pc )
        {
            // Fills Styles and _labels together, so a label and its style share an index. On
            // failure the previous sheet and signature are left as they were.
            if( !Valkyr.Styles( pc, Styles, _labels ) )
            {
                return false;
            }
            // The signature covers only the count and the style ids in order, and it wraps on
            // overflow in the default unchecked context. For example, styles [3, 5] give 2*31+3 =
            // 65, then 65*31+5 = 2020.
            int sig = Styles.Count;
            for( int i = 0; i < Styles.Count; i++ )
            {
                sig = sig * 31 + Styles[ i ];
            }
            if( sig == _sig )
            {
                return true;
            }
            _sig = sig;
            Sheet.Names.Clear();
            Sheet.Names.AddRange( _labels );
            HairBake.Size( Sheet );
            for( int i = 0; i < Sheet.Done.Length; i++ )
            {
                Sheet.Done[ i ] = false;
            }
            // A new style list restarts the bake from cell 0, after the warm-up delay.
            _cursor = 0;
            _frames = 0;
            return true;
        }

        public int IndexOf( int style )
        {
            // Gives the sheet cell for a style, or -1 when the style is not in the list.
            return Styles.IndexOf( style );
        }

        private GameObject _rig;
        private Camera _cam;
        private int _cursor;
        private int _frames;
        /// <summary>
        /// With 24 styles, the whole sheet is done in 8 ticks after the warm-up.
        /// </summary>
        private const int PerFrame = 3;
        private const int WarmFrames = 8;

        public void Tick( PlayerCustomizaton pc, Player p )
        {
            // Nothing is baked until the sheet is marked dirty and has a render texture, the list
            // is non-empty and the player exists.
            if( !Sheet.Dirty || !Sheet.Rt || Styles.Count == 0 || !p )
            {
                return;
            }
            // wait a few frames before the first shot
            if( _frames < WarmFrames )
            {
                _frames++;
                return;
            }
            VisEquipment eq = p.GetComponentInChildren<VisEquipment>();
            Transform head = eq ? eq.m_helmet : null;
            // Rig must succeed before Hide, because Hide moves renderers onto _layer, which Rig
            // chooses.
            if( !head || !Rig() )
            {
                return;
            }
            int saved = Valkyr.Style( pc );

            Hide( p );
            float prev = QualitySettings.shadowDistance;
            // A shadow distance of zero turns off shadow rendering while the private camera
            // renders.
            QualitySettings.shadowDistance = 0f;
            try
            {
                for( int n = 0; n < PerFrame && _cursor < Styles.Count; n++ )
                {
                    Shoot( pc, p.transform, head, _cursor );
                    _cursor++;
                }
            }
            finally
            {
                // The finally block puts the global setting, the player's chosen style and every
                // renderer layer back, even if a shot throws.
                QualitySettings.shadowDistance = prev;
                Valkyr.SetStyle( pc, saved );
                Show();
            }
            // Clearing Dirty after the last cell stops further shots until Stop or a texture
            // change marks the sheet again.
            if( _cursor >= Styles.Count )
            {
                _cursor = 0;
                Sheet.Dirty = false;
            }
        }

        private void Hide( Player p )
        {
            _rends.Clear();
            _layers.Clear();
            // Includes inactive children, and records each old layer at the same index as its
            // renderer so Show can pair them back.
            p.GetComponentsInChildren( true, _rends );
            for( int i = 0; i < _rends.Count; i++ )
            {
                _layers.Add( _rends[ i ].gameObject.layer );
                _rends[ i ].gameObject.layer = _layer;
            }
        }

        private void Show()
        {
            for( int i = 0; i < _rends.Count; i++ )
            {
                // Skips renderers destroyed since Hide, and only those keep the private layer
                // index unrestored.
                if( _rends[ i ] )
                {
                    _rends[ i ].gameObject.layer = _layers[ i ];
                }
            }
            _rends.Clear();
            _layers.Clear();
        }

        private bool Rig()
        {
            if( _rig )
            {
                return true;
            }
            // Without a free layer the rig is not built and Tick tries again on later frames.
            _layer = HairBake.FreeLayer();
            if( _layer < 0 )
            {
                return false;
            }
            _rig = new GameObject( "LanlaNia_ValkyrRig" );
            HotReload.Track( _rig );
            _cam = new GameObject( "cam" ).AddComponent<Camera>();
            _cam.transform.SetParent( _rig.transform, false );
            // The camera stays disabled and renders only through explicit Render calls in Shoot.
            _cam.enabled = false;
            _cam.cullingMask = 1 << _layer;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = HairBake.Back;
            _cam.fieldOfView = 26f;
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = 6f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = true;
            _cam.useOcclusionCulling = false;
            AddLight( "key", new Vector3( 0.55f, -0.55f, -1f ), new Color( 1f, 0.9f, 0.78f ), 1.5f );
            AddLight( "fill", new Vector3( -1f, -0.15f, -0.5f ), new Color( 0.7f, 0.78f, 0.95f ), 0.7f );
            AddLight( "rim", new Vector3( 0f, -0.6f, 1f ), new Color( 1f, 0.82f, 0.6f ), 0.9f );
            return true;
        }

        private void AddLight( string name, Vector3 dir, Color color, float intensity )
        {
            Light light = new GameObject( name ).AddComponent<Light>();
            light.transform.SetParent( _rig.transform, false );
            // The rig is still at identity here, so this world rotation becomes the light's local
            // one. Once Shoot turns the rig to the player, the lights keep the same angle to the
            // face.
            light.transform.rotation = Quaternion.LookRotation( dir );
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.cullingMask = 1 << _layer;
            light.shadows = LightShadows.None;
            light.enabled = false;
            _lights.Add( light );
        }

        private void Shoot( PlayerCustomizaton pc, Transform t, Transform head, int i )
        {
            Valkyr.SetStyle( pc, Styles[ i ] );
            // Aims just above the helmet from a point turned 34 degrees around the player's up
            // axis, 0.82 away and 0.06 higher, so the shot is a three-quarter view of the head.
            Vector3 target = head.position + t.up * 0.02f;
            Vector3 side = Quaternion.AngleAxis( 34f, t.up ) * t.forward;
            _rig.transform.rotation = t.rotation;
            _cam.transform.position = target + side * 0.82f + t.up * 0.06f;
            _cam.transform.LookAt( target, t.up );

            // The sheet has 8 columns and as many rows as 128-pixel bands fit in the texture
            // height.
            int rows = Sheet.Rt.height / 128;
            for( int n = 0; n < _lights.Count; n++ )
            {
                _lights[ n ].enabled = true;
            }
            _cam.targetTexture = Sheet.Rt;
            // The viewport rect is measured from the bottom-left. With rows = 4, cell 10 is column
            // 2, row 1, giving x 0.25, y 0.25, width 0.125 and height 0.25.
            _cam.rect = new Rect( ( i % 8 ) / 8f, ( i / 8 ) / (float)rows, 0.125f, 1f / rows );
            _cam.Render();
            _cam.targetTexture = null;
            for( int n = 0; n < _lights.Count; n++ )
            {
                _lights[ n ].enabled = false;
            }
            Sheet.Done[ i ] = true;
        }

        public void Stop()
        {
            if( _rig )
            {
                Object.Destroy( _rig );
            }
            _rig = null;
            _cam = null;
            _lights.Clear();
            // Keeps the sheet and signature but forces a fresh warm-up and a full rebake from cell
            // 0 the next time Tick runs.
            _frames = _cursor = 0;
            if( Sheet.Rt )
            {
                Sheet.Dirty = true;
            }
        }

        public void Dispose()
        {
            Stop();
            HairBake.Free( Sheet );
            // Resetting the signature makes the next List rebuild the names and size the sheet
            // even if the styles are unchanged.
            _sig = int.MinValue;
        }
    }
}
