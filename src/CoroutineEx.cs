/*
 * Base for a named coroutine carrying stop, exclusivity and finished flags; subclasses override
 * Run to supply the iterator and CleanUp for teardown. Stop only raises the protected mustStop
 * flag, and only on stoppable instances, so an overriding Run must check it to end early. Finished
 * sets the flag that HasFinished reports.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;



public class CoroutineEx
{
    protected bool       mustStop = false;
    protected bool       isStoppeable = false;
    protected bool       isExclusive = false;
    protected bool       hasFinished = false;
    protected string     name = string.Empty;

    public CoroutineEx (string name, bool isStoppeable, bool isExclusive)
    {
        this.name = name;
        this.isStoppeable = isStoppeable;
        this.isExclusive = isExclusive;
    }

    public string Name
    {
        get { return name; }
    }

    public bool IsStoppeable
    {
        get { return isStoppeable; }
    }

    public bool IsExclusive
    {
        get { return isExclusive; }
    }

    public bool HasFinished
    {
        get { return hasFinished; }
    }

    public virtual IEnumerator Run ()
    {
        yield break;
    }

    public virtual void CleanUp ()
    {}

    public virtual void Stop ()
    {
        if (isStoppeable)
            mustStop = true;
    }

    public virtual void Finished ()
    {
        hasFinished = true;
    }
}
