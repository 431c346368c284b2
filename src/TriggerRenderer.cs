// Draws the Trigger's Conditions with little arrows.
using UnityEngine;
using System.Collections;

public class TriggerRenderer : MonoBehaviour
{
    /// <summary>
    /// Another component sets this to highlight one condition. The next draw or Update that reaches
    /// that condition colours it yellow and clears this field, so the highlight lasts only if it is
    /// set again each frame.
    /// </summary>
    public static FieldInstance hoveredToken;
	private MapItem mapItem;
	private FieldValue[] fieldValues;

    /// <summary>
    /// These pulse values are shared by every renderer and refreshed by StaticUpdate.
    /// </summary>
    private static float currentWidth = 0.1f;
    private static float currentTailLenght = 0.5f;
    /// <summary>
    /// Uses a sine of real time at 2 rad/s, so the width stays between 0.055 and 0.075 and the tail
    /// length between 0.3 and 0.9.
    /// </summary>
    public static void StaticUpdate()
    {
        float time = Mathf.Sin( Time.realtimeSinceStartup * 2f );
        currentWidth = 0.065f + time * 0.01f;
        currentTailLenght = 0.6f + time * 0.3f;
    }

    void OnInstantiate( bool mine )
	{
		mapItem = MapItem.FindInParents( gameObject );
	}
    void Start()
    {
        // Both drawing paths do nothing while this is still null.
        fieldValues = BaseProp.GetAllFieldValues( gameObject, false );
    }
    void Restore()
    {
        ClearConnections();
    }
    /// <summary>
    /// A change to one of this object's own fields drops the cached lines and tokens, so they are
    /// rebuilt from the current triggers on next use.
    /// </summary>
    void OnFieldValueChanged( string fieldName )
    {
        if( fieldValues != null )
            foreach( FieldValue fv in fieldValues )
            {
                if( fv.Name == fieldName )
                {
                    ClearConnections();
                    break;
                }
            }
    }

    Hashtable connectionsLR;
    /// <summary>
    /// Built lazily: creates one child GameObject with a two-point LineRenderer for each condition
    /// token on a different item, running from this item's cell centre to the other item's, keyed
    /// by the FieldInstance. Tokens on this same item get no line, and tokens without a MapItem are
    /// only logged. A line starts green when its value is a true bool and gray otherwise.
    /// </summary>
    System.Collections.Hashtable ConnectionsLR
    {
        get
        {
            if( connectionsLR == null )
            {
                connectionsLR = new System.Collections.Hashtable();
                foreach( FieldInstance fi in TokenCache )
                {
                    object fiValue = fi.Value.value;
                    if( fi.MapItem != null && fi.MapItem != mapItem )
                    {
                        Vector3 origin = Map.CellToWorldCenterPosition( mapItem.CellPosition );
                        Vector3 target = Map.CellToWorldCenterPosition( fi.MapItem.CellPosition );

                        GameObject go = new GameObject( "TriggerRenderer" );
                        go.transform.parent = gameObject.transform;
                        LineRenderer lr = go.AddComponent<LineRenderer>();
                        lr.SetVertexCount( 2 );
                        lr.SetPosition( 0, origin );
                        lr.SetPosition( 1, target );
                        lr.castShadows = lr.receiveShadows = false;

                        if( fiValue.GetType() == typeof( bool ) && (bool)fiValue )
                            lr.material = Materials.LRMaterialGreen;
                        else
                            lr.material = Materials.LRMaterialGray;

                        lr.SetWidth( currentWidth, currentWidth );
                        connectionsLR.Add( fi, lr );
                    }
                    else if( fi.MapItem == null )
                        DebugEx.Log( "Cant render this trigger line!", gameObject );
                }
            }
            return connectionsLR;
        }
    }

    FieldInstance[] tokenCache;
    /// <summary>
    /// Collects the FieldInstance tokens of every Trigger-valued field on this object into one
    /// array, leaving out char tokens. The array is kept until ClearConnections resets it, and
    /// building it requires fieldValues to be set.
    /// </summary>
    FieldInstance[] TokenCache
    {
        get
        {
            if( tokenCache == null )
            {
                System.Collections.Generic.List<FieldInstance> list = new System.Collections.Generic.List<FieldInstance>();
                foreach( FieldValue fv in fieldValues )
                {
                    Trigger t = fv.value as Trigger;
                    if( t != null )
                        foreach( object o in t.Tokens )
                            if( o.GetType() == typeof( FieldInstance ) )
                                list.Add( (FieldInstance)o );
                }
                tokenCache = list.ToArray();
            }
            return tokenCache;
        }
    }

    /// <summary>
    /// Destroys the line objects and nulls both caches, so the next ConnectionsLR access rebuilds
    /// everything.
    /// </summary>
    void ClearConnections()
    {
        if( connectionsLR != null )
        {
            foreach( DictionaryEntry de in connectionsLR )
            {
                LineRenderer lr = de.Value as LineRenderer;
                if( lr )
                    Destroy( lr.gameObject );
            }
            connectionsLR.Clear();
            connectionsLR = null;
        }
        if( tokenCache != null )
            tokenCache = null;
    }

    void Update()
    {
        // Only the LineRenderer mode runs here; in the other mode, OnRenderObject draws the lines.
        if( DebugEx.Instance && DebugEx.Instance.debugUseLineRendererOnTriggerRenderer )
        {
            // Lines are destroyed rather than hidden whenever gizmos or trigger connections are
            // not shown for this item, whether or not it is the last selected item.
            if( mapItem == null || !mapItem.IsInMap || fieldValues == null || !Rulebook.CanShowGizmos() )
            {
                ClearConnections();
                return;
            }
            if( !Rulebook.CanShowTriggerConnections( mapItem == GridMouse.LastSelectedMapItem ) )
            {
                ClearConnections();
                return;
            }
            foreach( DictionaryEntry de in ConnectionsLR )
            {
                LineRenderer lr = de.Value as LineRenderer;
                if( lr )
                {
                    FieldInstance fi = de.Key as FieldInstance;
                    if( fi != null )
                    {
                        // A condition whose item has vanished invalidates the cache, and the loop
                        // stops at once because the table it walks has just been cleared.
                        if( fi.MapItem == null )
                        {
                            ClearConnections();
                            break;
                        }
                        object fiValue = fi.Value.value;
                        // Colours are recomputed every frame from the current value, and the hover
                        // highlight takes precedence.
                        if( hoveredToken == fi )
                        {
                            lr.material = Materials.LRMaterialYellow;
                            hoveredToken = null;
                        }
                        else if( fiValue.GetType() == typeof( bool ) && (bool)fiValue )
                            lr.material = Materials.LRMaterialGreen;
                        else
                            lr.material = Materials.LRMaterialGray;
                    }
                    lr.SetWidth( currentWidth, currentWidth );
                }
            }
        }
    }

    public void OnRenderObject()
    {
        // Drawing only for the main camera means each line is drawn once per frame.
        if( Camera.current != Camera.main )
            return;

        if( mapItem == null || !mapItem.IsInMap || fieldValues == null || !Rulebook.CanShowGizmos() )
            return;

        if( !Rulebook.CanShowTriggerConnections( mapItem == GridMouse.LastSelectedMapItem ) )
            return;
        // This path draws straight from the triggers every frame without caching. It runs when the
        // LineRenderer mode is off or no DebugEx instance exists.
        if( !DebugEx.Instance || !DebugEx.Instance.debugUseLineRendererOnTriggerRenderer )
        {
            foreach( FieldValue fv in fieldValues )
            {
                Trigger t = fv.value as Trigger;
                if( t != null )
                    foreach( object o in t.Tokens )
                        if( o.GetType() == typeof( FieldInstance ) )
                        {
                            FieldInstance fi = (FieldInstance)o;
                            object fiValue = fi.Value.value;
                            if( hoveredToken == fi )
                            {
                                Materials.LineMaterialYellow.SetPass( 0 );
                                hoveredToken = null;
                            }
                            else if( fiValue.GetType() == typeof( bool ) && (bool)fiValue )
                                Materials.LineMaterialGreen.SetPass( 0 );
                            else
                                Materials.LineMaterialGray.SetPass( 0 );

                            if( fi.MapItem != null && fi.MapItem != mapItem )
                            {
                                Vector3 origin = Map.CellToWorldCenterPosition( mapItem.CellPosition );
                                Vector3 target = Map.CellToWorldCenterPosition( fi.MapItem.CellPosition );
                                // Draws with the material pass chosen above, using the shared
                                // pulsing width and tail length.
                                Waypoint.RenderConnection( origin, target, currentWidth, currentTailLenght );
                            }
                            else if( fi.MapItem == null )
                                DebugEx.Log( "Cant render this trigger line!", gameObject );
                        }
            }
        }
    }
}
