/// <summary>
/// Callback that receives the hit object and source info and writes its outcome into the ref
/// result.
/// </summary>
public delegate void HitHandler (HitableBase hitable, HitSourceInfo info, ref HitResultInfo result);
