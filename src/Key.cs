/// <summary>
/// BaseProp subtype that adds no fields and is distinguished only by its type.
/// </summary>
public class Key : BaseProp
{

}
