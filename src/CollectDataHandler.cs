/*
 * Callback that receives a list of strings.
 */
using System.Collections.Generic;


public delegate void CollectDataHandler (List<string> stringValues);
