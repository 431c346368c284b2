/*
 * Holds a boolean condition as a flat list of FieldInstance tokens and char separators, with an
 * optional leading negation and a single AND/OR mode. Text expressions reach the list through
 * SetExpression. They are either parsed at once, or stored and decoded lazily by Expression,
 * AddCondition, On and RemoveLocalConditionsFrom. On folds only the bool values of the
 * FieldInstance tokens using andOperations and then applies isNegated; the char tokens serve
 * display, copying and removal. Defaults come from DefaultCondition attributes through reflection,
 * and FixedCopy rebinds tokens to another MapItem.
 */
using UnityEngine;
using System.Collections.Generic;

// A trigger expression is a set of FieldInstance tokens connected
// via and/or (&/|) operators
// Additionally, an expression can have negation: !
// Examples with condition tokens c
// 1) c   : true if c is true
// 2) c&c : true if 1st and 2nd condition are true
// 3) c|c : true if any condition is true
// 4) !c  : true if c is false

public class Trigger
{
    /// <summary>
    /// Text waiting to be parsed into tokens; while it is empty, tokens is current.
    /// </summary>
    private string serializedExpresion = string.Empty;

    /// <summary>
    /// A changed value rewrites every char token to the new operator, so a stored a|b becomes
    /// a&amp;b; setting the same value does nothing.
    /// </summary>
    public bool AndOperations
    {
        get { return andOperations; }
        set
        {
            if( andOperations != value )
            {
                andOperations = value;
                UpdateOperationTokens();
            }
        }
    }

    /// <summary>
    /// Decodes any pending text first, so the duplicate check and the appended separator work on
    /// the real list. Example: on an empty OR trigger, adding c and then d gives [c, '|', d], and
    /// adding c again changes nothing.
    /// </summary>
    public void AddCondition( FieldInstance condition )
    {
        DecodeSerializedExpression();
        if( ConditionExists( condition ) )
            return;

        if( Tokens.Count > 0 )
            Tokens.Add( andOperations ? '&' : '|' );
        Tokens.Add( condition );
    }

    /// <summary>
    /// Tokens are matched by MapItem world position and field name, not by reference, so two
    /// FieldInstance objects for the same field on the same item count as equal. Tokens without a
    /// MapItem are skipped, and the condition passed in is expected to have one.
    /// </summary>
    public bool ConditionExists( FieldInstance condition )
    {
        foreach( object t in Tokens )
        {
            // Is token my Condition class?
            if( t.GetType() != typeof( FieldInstance ) )
                continue;
            FieldInstance token = (FieldInstance)t;
            if( token == null || token.MapItem == null )
                continue;
            if( token.MapItem.WorldPosition == condition.MapItem.WorldPosition &&
                token.Name == condition.Name )
                return true;
        }
        return false;
    }

    public string Expression
    {
        get
        {
            // Decode Serialized Expression only if it is present
            if( serializedExpresion != string.Empty )
            {
                // The pending text is cleared and parsed here. The returned string is then rebuilt
                // from the tokens, with '!' put in front when isNegated is set.
                string s = serializedExpresion;
                serializedExpresion = string.Empty;
                SetExpression( s, null, false );
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach( object t in tokens )
            {
                // Is token my Condition class?
                if( t.GetType() == typeof( FieldInstance ) )
                {
                    FieldInstance token = (FieldInstance)t;
                    sb.Append( token.ToString( true, false ) );
                }
                else if( t.GetType() == typeof( char ) )
                {
                    sb.Append( (char)t );
                }
            }
            if( isNegated )
                sb.Insert( 0, '!' );
            return sb.ToString();
        }
    }

    /// <summary>
    /// Splits on '[', ']', '&amp;' and '|' and resolves each part against baseMapItem. Trace for
    /// !a&amp;b: the '!' sets isNegated and is stripped, the '&amp;' sets andOperations, and the
    /// tokens become [a, '&amp;', b]. The mode depends only on whether '&amp;' appears, so
    /// a|b&amp;c is later evaluated with AND across all three. With setOnDemand, only the text is
    /// stored.
    /// </summary>
    public void SetExpression( string value, MapItem baseMapItem, bool setOnDemand )
    {
        string expr = value;
        // Keep the expression and decode it later, when it is requested
        if( setOnDemand )
        {
            serializedExpresion = expr;
            return;
        }
        serializedExpresion = string.Empty;

        isNegated = expr.StartsWith( "!" );
        if( isNegated )
            expr = expr.Substring( 1 );
        andOperations = expr.Contains( "&" );

        List<object> newTokens = new List<object>();
        int start = 0;
        char[] separators = new char[] { '[', ']', '&', '|' };
        bool hadErrors = false;
        while( true )
        {
            int sepIndex = expr.IndexOfAny( separators, start );
            string part = sepIndex == -1 ? expr.Substring( start ) : expr.Substring( start, sepIndex - start );
            bool validPart = true;
            if( part != string.Empty )
            {
                object parsed = FieldBase.Parse( part, baseMapItem, false, true );
                FieldInstance fi = parsed as FieldInstance;
                // An unresolved part loses the operator before it and, through validPart, the
                // operator after it: in a&x|b with x unresolved, the tokens become [a, b].
                if( fi == null )
                {
                    DebugEx.LogWarning( "Trigger.Expression: Condition part has null FieldInstance: " + part + " of: " + value );
                    validPart = false;
                    hadErrors = true;
                    // Remove & or | separator before the invalid part
                    if( newTokens.Count > 0 )
                    {
                        object prev = newTokens[ newTokens.Count - 1 ];
                        if( prev.GetType() == typeof( char ) )
                        {
                            char prevChar = (char)prev;
                            if( prevChar == '&' || prevChar == '|' )
                            {
                                newTokens.RemoveAt( newTokens.Count - 1 );
                                DebugEx.Log( "Removing previous separator: " + prevChar );
                            }
                        }
                    }
                }
                else
                    newTokens.Add( fi );
            }
            if( sepIndex == -1 )
                break;

            char separator = expr[ sepIndex ];
            bool isOperator = separator == '&' || separator == '|';
            // An operator with nothing before it, such as the second '&' in a&&b, is logged and
            // dropped, which gives [a, '&', b].
            if( part == string.Empty && isOperator )
            {
                DebugEx.LogError( "Trigger.Expression: Empty token part found. Ignoring next separator: " + separator );
                hadErrors = true;
            }
            else if( validPart || !isOperator )
                newTokens.Add( separator );
            start = sepIndex + 1;
        }
        // The list is replaced only once parsing ends. On errors, the rebuilt text is logged
        // through Expression, which finds no pending text and does not parse again.
        tokens = newTokens;
        if( hadErrors )
            DebugEx.LogWarning( "Expression set: " + Expression );
    }

    private void DecodeSerializedExpression()
    {
        if( serializedExpresion != string.Empty )
            SetExpression( serializedExpresion, null, false );
    }

    public bool isNegated;

    // true = AND operations, false = OR operations
    private bool andOperations;

    private List<object> tokens = new List<object>();

    /// <summary>
    /// Produces '1' or '0' for each bool token and copies char tokens as they are, walking
    /// backwards and inserting at the front so the text keeps token order. For example, [a,
    /// '&amp;', b] with a true and b false gives 1&amp;0. Tokens without a MapItem are removed
    /// along with one neighbouring separator.
    /// </summary>
    private string Operation
    {
        get
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for( int i = tokens.Count - 1; i >= 0; i-- )
            {
                if( tokens[ i ].GetType() == typeof( FieldInstance ) )
                {
                    FieldInstance token = (FieldInstance)tokens[ i ];
                    if( token.MapItem != null )
                    {
                        FieldValue value = token.Value;
                        if( value.value.GetType() == typeof( bool ) )
                        {
                            bool bTest = (bool)value.value;
                            sb.Insert( 0, bTest ? '1' : '0' );  // token to number
                        }
                        else
                            DebugEx.LogError( "Value type must be bool: " + value.Name );
                    }
                    else
                    {
                        DebugEx.Log( "FieldInstance in trigger doesn't have MapItem! Token: " + i );
                        RemoveTokenAt( i );
                    }
                }
                else if( tokens[ i ].GetType() == typeof( char ) )
                {
                    sb.Insert( 0, (char)tokens[ i ] );
                }
                else
                {
                    DebugEx.LogWarning( "Unknown type: " + tokens[ i ].GetType() );
                }
            }
            return sb.ToString();
        }
    }

    public void SetCondition( FieldInstance fi )
    {
        tokens.Clear();
        tokens.Add( fi );
    }

    /// <summary>
    /// Finds the public field named fieldName, takes its first DefaultCondition attribute, and
    /// parses that text right away against the MapItem found in the instance's parents. It logs and
    /// leaves the trigger unchanged when the instance, the field or the attribute is missing.
    /// </summary>
    public void SetDefaultCondition( BaseProp instance, string fieldName )
    {
        if( instance == null )
        {
            DebugEx.LogError( "Trying to set default trigger condition. Instance is null. Field name: " + fieldName );
            return;
        }
        System.Reflection.FieldInfo fi = instance.GetType().GetField( fieldName );
        if( fi == null )
        {
            DebugEx.LogError( "Trying to set default trigger condition. Field not found: " + fieldName );
            return;
        }
        object[] allAttributes = fi.GetCustomAttributes( typeof( DefaultCondition ), true );
        foreach( DefaultCondition dtc in allAttributes )
        {
            MapItem mi = MapItem.FindInParents( instance.gameObject );
            SetExpression( dtc.variableName, mi, false );
            return;
        }
        DebugEx.LogError( "There is no DefaultTriggerCondition for: " + fieldName );

    }

    /// <summary>
    /// Applies SetDefaultCondition to every public field of type Trigger on bp and returns how many
    /// such fields there were.
    /// </summary>
    public static int InitializeDefaultConditions( BaseProp bp )
    {
        int count = 0;
        System.Reflection.FieldInfo[] infos = bp.GetType().GetFields();
        foreach( System.Reflection.FieldInfo info in infos )
        {
            if( info.FieldType == typeof( Trigger ) )
            {
                Trigger t = (Trigger)info.GetValue( bp );
                t.SetDefaultCondition( bp, info.Name );
                count++;
            }
        }
        return count;
    }

    public bool On
    {
        get
        {
            onStamp.Start();
            bool bRes = OnInternal();
            onStamp.End();
            return bRes;
        }
    }
    static Stamp onStamp = Stamp.New( "Trigger.On" );

    bool OnInternal()
    {
        // Every trigger reads false while the map is loading, before any pending text is decoded.
        if( Map.IsLoading )
            return false;

        DecodeSerializedExpression();
        bool bResult = false;

        bool simpleChecker = true;
        if( simpleChecker )
        {
            // Suppose !found
            // As we are going to use andOperations, we pass true for correct initial value!
            bResult = andOperations;

            // The fold runs from the last token backwards and starts at true for AND and false for
            // OR. With a true and b false, AND ends false and OR ends true. validTokens counts
            // only the bool values actually folded.
            int validTokens = 0;
            for( int i = tokens.Count - 1; i >= 0; i-- )
            {
                // Removing a token also removes a separator, which can shrink the list below the
                // next index: [a, '&', b] losing b at i = 2 becomes [a], so i = 1 is then past the
                // end and is skipped.
                if( i >= tokens.Count )
                {
                    // Somehow the expression changed in the middle of this loop
                    DebugEx.LogWarning( "Index (" + i + ") out of Tokens.Count (" + Tokens.Count + ")" );
                    continue;
                }

                object o = tokens[ i ];
                if( o.GetType() != typeof( FieldInstance ) ) continue;

                FieldInstance cond = (FieldInstance)o;
                // A condition whose MapItem is gone is removed from the trigger for good, together
                // with one neighbouring separator.
                if( cond.MapItem == null )
                {
                    DebugEx.LogError( "FieldInstance in trigger doesn't have MapItem! Token: " + i + " " + cond.Name );
                    RemoveTokenAt( i );
                }
                else
                {
                    FieldValue value = cond.Value;
                    // A value that is not a bool is logged and left out of both the fold and
                    // validTokens.
                    if( value.value.GetType() != typeof( bool ) )
                        DebugEx.LogError( "Value type must be bool: " + value.Name );
                    else
                    {
                        bool bTest = (bool)value.value;

                        // Operation must be done with the current value
                        // For AND operation, initial value must be true
                        // For OR operation, initial value must be false
                        // So, we pass true for and operation, and false for or operation as initial value
                        if( andOperations )
                        {
                            bResult &= bTest;
                            validTokens++;
                        }
                        else
                        {
                            bResult |= bTest;
                            validTokens++;
                        }
                    }
                }
            }

            // If no tokens, then consider false
            if( validTokens == 0 )
                bResult = false;
        }
        else
        {
            // The Operation returns a string of 0s and 1s (that means false and true)
            // and postfix operators (&, | or !)
            // eg: 11&
            string token = Operation;
            try
            {
                token = Postfix.ConvertInfixToPostfix( token );
            }
            catch( System.Exception e )
            {
                DebugEx.LogError( "Postfix.ConvertInfixToPostfix: " + token + " Exception: " + e );
                return false;
            }
            try
            {
                bResult = Postfix.Evaluate( token );    // Ex: token is 11& => result = true
            }
            catch( System.Exception e )
            {
                DebugEx.LogError( "Postfix.Evaluate: " + token + " Exception: " + e );
            }

        }
        // Negation is applied after the empty check, so a negated trigger with no usable
        // conditions reads true.
        if( isNegated )
            bResult = !bResult;
        return bResult;
    }

    public override string ToString()
    {
        return Expression;
    }

    // Get a copy of a Trigger from an old parent, that works on a new parent
    // eg: Properties of an enabler from another enabler. It just copies the expression.
    // REMARKS: The expression tokens will only be copied if there is a valid FieldInstance on the baseMapItem
    // with the same name as the existing FieldInstance tokens. Good for e.g. not copying your Visible token from one zone enabler to another.
    public Trigger FixedCopy( MapItem baseMapItem )
    {
        // Copies negation, mode and char tokens as they are. A condition tied to a MapItem other
        // than baseMapItem is rebound to the BaseProp with the same type name on baseMapItem when
        // one exists, and otherwise stays on its old instance. Conditions with no instance are
        // dropped with a warning. Pending serialized text is not decoded first.
        Trigger ret = new Trigger();
        ret.isNegated = isNegated;
        ret.andOperations = andOperations;
        foreach( object o in tokens )
        {
            if( o.GetType() == typeof( char ) )
            {
                ret.tokens.Add( o );
            }
            else if( o.GetType() == typeof( FieldInstance ) )
            {
                FieldInstance token = (FieldInstance)o;
                if( token.instance == null )
                {
                    DebugEx.LogWarning( "instance is null: " + token.Name );
                    continue;
                }
                FieldInstance copyToken = new FieldInstance( token.memberInfo, token.instance );
                MapItem tokenMapItem = token.MapItem;

                // if token.MapItem is null, corresponds to old version of token (no instance)
                if( tokenMapItem == null || tokenMapItem != baseMapItem )
                {
                    copyToken.instance = null;
                    // The old instance is cast to BaseProp, and its runtime type name is the key
                    // used to find the matching prop on baseMapItem.
                    BaseProp instance = (BaseProp)token.instance;
                    string baseItemName = instance.GetType().Name;
                    BaseProp bp = baseMapItem.GetBaseProp( baseItemName );
                    if( bp != null )
                    {
                        copyToken.instance = bp;
                        DebugEx.Log( "Token corrected: " + copyToken.ToString( true, false ) );
                    }
                    else
                    {
                        copyToken.instance = token.instance;
                        DebugEx.Log( "Using same token as before: " + copyToken.ToString( true, false ) );
                    }
                }
                if( copyToken != null && copyToken.instance != null )
                    ret.tokens.Add( copyToken );
                else
                {
                    DebugEx.LogWarning( "Invalid token removed: " + token.Name );
                    // A '0' char takes the token's place; On skips char tokens when it folds.
                    ret.tokens.Add( '0' );
                }
            }
        }
        return ret;
    }

    /// <summary>
    /// Each char token, whatever its value, becomes the current operator. AndOperations calls this
    /// whenever the mode changes.
    /// </summary>
    public void UpdateOperationTokens()
    {
        for( int i = 0; i < tokens.Count; i++ )
        {
            if( tokens[ i ].GetType() == typeof( char ) )
                tokens[ i ] = andOperations ? '&' : '|';
        }
    }

    /// <summary>
    /// Removes the token and one neighbouring separator so that operators stay between conditions.
    /// [a, '&amp;', b, '|', c] minus index 2 gives [a, '|', c], because the separator before it
    /// goes; minus index 0 gives [b, '|', c], because the one after it goes.
    /// </summary>
    public void RemoveTokenAt( int index )
    {
        Tokens.RemoveAt( index );
        if( Tokens.Count > 0 )
        {
            if( index == 0 )
                Tokens.RemoveAt( index );
            else if( index > 0 )
                Tokens.RemoveAt( index - 1 );
        }
    }

    /// <summary>
    /// Rebuilds the list without conditions that belong to the given instance and whose field
    /// carries Local or LocalOnItem, dropping the operator just before each one removed. Returns
    /// the number removed: [a, '&amp;', b] with b local gives [a] and returns 1.
    /// </summary>
    public int RemoveLocalConditionsFrom( object instance )
    {
        DecodeSerializedExpression();
        int res = 0;
        List<object> newTokens = new List<object>();
        foreach( object o in tokens )
        {
            if( o.GetType() == typeof( FieldInstance ) )
            {
                FieldInstance token = (FieldInstance)o;
                if( token.instance == instance &&
                    ( token.memberInfo.IsDefined( typeof( Local ), true ) ||
                        token.memberInfo.IsDefined( typeof( LocalOnItem ), true ) ) )
                {

                    DebugEx.Log( "Reference removed: " + token.ToString() );
                    res++;
                    // Remove & or | separators around token
                    if( newTokens.Count > 0 )
                    {
                        object prev = newTokens[ newTokens.Count - 1 ];
                        if( prev.GetType() == typeof( char ) )
                        {
                            char prevChar = (char)prev;
                            if( prevChar == '&' || prevChar == '|' )
                                newTokens.RemoveAt( newTokens.Count - 1 );
                        }
                    }
                    continue;
                }
            }
            newTokens.Add( o );
        }
        tokens = newTokens;
        return res;
    }

    /// <summary>
    /// Returns the live list rather than a copy, and does not decode pending text.
    /// </summary>
    public List<object> Tokens
    {
        get { return tokens; }
    }
}
