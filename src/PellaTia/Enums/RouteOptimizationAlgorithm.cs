/*
 * Algorithm choices for route optimization; the zero-valued default member is AOC.
 */
namespace PellaTia
{
    public enum RouteOptimizationAlgorithm
    {
        AOC,
        BruteForce,
        Genetic,
        Greedy,
        ParticleSwarm,
        ConcordeTspSolver,
        LinKerninghanHelsgaun,
        Christofides,
        ClarkeWright,
        KMeans
    }
}
