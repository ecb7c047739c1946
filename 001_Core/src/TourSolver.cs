namespace Core
{
    // Finds a short order to visit a set of points - the classic Travelling Salesman problem.
    //
    // It is nearest neighbour followed by 2-opt: start at the first point, go to the unvisited point
    // that costs least to reach, and repeat. Then repeatedly cut the tour at two edges and rejoin it
    // the only other way, and keep any cut that comes out shorter. That is not guaranteed to be the
    // best tour there is, but it removes back-tracking and crossing, both of which nearest neighbour
    // alone leaves in.
    //
    // 2-opt runs above three points. At three and below a tour's cost cannot be moved by rotation, so
    // there is nothing for it to find and no reason to run it. It is repeated until a full pass finds
    // nothing worth taking, or 64 passes, which bounds a pathological run.
    public static class TourSolver
    {
        const int MaxPasses = 64;

        public static int[] Solve(float[,] cost)
            => Solve(cost, out _, out _);

        // The cost of the route as nearest neighbour alone leaves it, and the same route again
        // once 2-opt has done what it can.
        public static int[] Solve(float[,] cost, out float greedyCost, out float optimisedCost)
        {
            // Rows and columns index the same points, so the array must be square.
            var n = cost.GetLength(0);

            if (n <= 3)
            {
                var id = new int[n];
                for (var i = 0; i < n; i++)
                    id[i] = i;
                // With no points the cost is 0. With one point it is cost[0,0].
                greedyCost = optimisedCost = TourCost(id, cost);
                return id;
            }

            var tour = NearestNeighbour(cost, n);
            greedyCost = TourCost(tour, cost);
            Improve(tour, cost, n);
            optimisedCost = TourCost(tour, cost);
            return tour;
        }

        // Start at index 0 and always go next to the cheapest point not yet visited.
        static int[] NearestNeighbour(float[,] cost, int n)
        {
            var tour = new int[n];
            var used = new bool[n];
            tour[0] = 0;
            used[0] = true;
            for (var step = 1; step < n; step++)
            {
                var from = tour[step - 1];
                var next = -1;
                var best = float.MaxValue;
                for (var i = 0; i < n; i++)
                {
                    if (used[i])
                        continue;
                    // Ties keep the lowest index, because only a strictly cheaper point replaces
                    // the current best.
                    if (cost[from, i] >= best)
                        continue;
                    best = cost[from, i];
                    next = i;
                }
                // When no unvisited point is cheaper than float.MaxValue, the first unvisited
                // point is taken anyway so the tour still contains every point.
                if (next < 0)
                    for (var i = 0; i < n; i++)
                        if (!used[i])
                        {
                            next = i;
                            break;
                        }
                tour[step] = next;
                used[next] = true;
            }
            return tour;
        }

        // 2-opt. For tour positions i < j, cutting the edges
        //      tour[i]    -> tour[i+1]
        //      tour[j]    -> tour[j+1]
        // and rejoining them the other way reverses the run between them:
        //      tour[i]    ... tour[j], reversed ... tour[i+1]
        // The reverse is kept whenever the two cut edges outweigh the two it creates.
        static void Improve(int[] tour, float[,] cost, int n)
        {
            for (var pass = 0; pass < MaxPasses; pass++)
            {
                var improved = false;
                for (var i = 0; i < n - 1; i++)
                    for (var j = i + 2; j < n; j++)
                    {
                        // Both edges touch tour[0], so reversing between them gives back the same
                        // cycle.
                        if (i == 0 && j == n - 1)
                            continue; // adjacent edges

                        var a = tour[i];
                        var b = tour[i + 1];
                        var c = tour[j];
                        // When j is the last position this wraps to tour[0], so the closing edge
                        // is tried too.
                        var d = tour[(j + 1) % n];

                        var cut = cost[a, b] + cost[c, d];
                        var rejoined = cost[a, c] + cost[b, d];
                        // Equal-cost swaps are skipped, so a pass that finds only ties ends the
                        // loop.
                        if (rejoined >= cut - float.Epsilon)
                            continue;

                        // This reverses positions i+1 through j. For example, i=1 and j=4 reverses
                        // positions 2, 3 and 4.
                        System.Array.Reverse(tour, i + 1, j - i);
                        improved = true;
                    }
                if (!improved)
                    return;
            }
        }

        // Walking every link of the tour once, returning to the start - the quantity both of the
        // above work to reduce.
        public static float TourCost(int[] tour, float[,] cost)
        {
            float total = 0f;
            for (var i = 0; i < tour.Length; i++)
                total += cost[tour[i], tour[(i + 1) % tour.Length]];
            return total;
        }
    }
}
