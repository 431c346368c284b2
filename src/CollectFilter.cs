/// <summary>
/// Predicate over a Collector that returns whether it passes.
/// </summary>
public delegate bool CollectFilter (Collector collector);
