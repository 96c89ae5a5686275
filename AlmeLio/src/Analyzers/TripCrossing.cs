/*
 * Pairs a trip wire line with a Right flag as a value-compared record.
 */
namespace AlmeLio.Analyzers
{
    public readonly record struct TripCrossing(Line2D Wire, bool Right);
}
