using System;
using System.Collections.Generic;

namespace MIVELIA.TraceBoundary
{
    /// <summary>
    /// Finds the faces of the plane drawing made by a set of line and arc pieces, so that a picked
    /// point can be answered with the smallest closed loop around it and the islands inside it.
    /// All the work is done once in the constructor; TraceAt only looks the faces up.
    /// </summary>
    public sealed class PlanarTracer
    {
        /// <summary>
        /// A closed walk along the edges: a bounded face runs counter-clockwise (positive area),
        /// the outer rim of a connected group runs clockwise (negative area).
        /// </summary>
        sealed class Face
        {
            public Loop Loop;
            public int Group;
        }

        // Ends closer than this fraction of the drawing's size are one vertex.
        const double RelativeJoin = 1e-7;
        // Half-edges leaving a vertex whose directions differ by less than this (radians) are
        // tangent; curvature then orders them.
        const double AngleTie = 1e-8;

        readonly TraceSettings settings;
        readonly double eps;
        readonly List<Seg> segs = new List<Seg>();
        readonly List<(double T, Vec2 P)>[] cuts;
        readonly List<Vec2> verts = new List<Vec2>();
        readonly Dictionary<(long, long), List<int>> grid = new Dictionary<(long, long), List<int>>();
        readonly List<int> eu = new List<int>();
        readonly List<int> ev = new List<int>();
        readonly List<double> eb = new List<double>();
        readonly List<Face> faces = new List<Face>();
        // The outer rim of each connected group, by group.
        readonly Dictionary<int, Face> rims = new Dictionary<int, Face>();

        public PlanarTracer(IList<Seg> input, TraceSettings settings)
        {
            this.settings = settings ?? new TraceSettings();
            if (input.Count == 0)
            {
                return;
            }
            var all = input[0].Bounds;
            foreach (var s in input)
            {
                all = all.Add(s.Bounds);
            }
            eps = Math.Max(RelativeJoin * Math.Max(all.X1 - all.X0, all.Y1 - all.Y0), 1e-10);
            foreach (var s in input)
            {
                double len = s.A.DistanceTo(s.B);
                if (len <= eps)
                {
                    continue;
                }
                // An arc whose sagitta is under the join tolerance is straight for every purpose
                // here, and its far-away centre would only cost precision.
                segs.Add(Math.Abs(s.Bulge) * len / 2.0 <= eps ? new Seg(s.A, s.B, 0.0, s.Src) : s);
            }
            cuts = new List<(double T, Vec2 P)>[segs.Count];
            FindMeetings();
            BuildEdges();
            WalkFaces(Prune());
        }

        /// <summary>The smallest loop around p and, with Normal islands, the groups inside it.</summary>
        public TraceResult TraceAt(Vec2 p)
        {
            var res = new TraceResult();
            Face best = null;
            foreach (var f in faces)
            {
                if (f.Loop.SignedArea > 0.0 && (best == null || f.Loop.SignedArea < best.Loop.SignedArea) && f.Loop.Contains(p))
                {
                    best = f;
                }
            }
            if (best == null)
            {
                return res;
            }
            res.Found = true;
            res.Outer = best.Loop;
            if (settings.Islands == IslandMode.Normal)
            {
                foreach (var rim in rims.Values)
                {
                    // Another group never touches the outer loop (touching would have joined the
                    // groups), so any one of its points tells whether it lies inside.
                    if (rim.Group != best.Group && best.Loop.Box.Contains(rim.Loop.Box) && best.Loop.Contains(rim.Loop.Points[0]))
                    {
                        res.Islands.Add(rim.Loop);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Records where every pair of pieces crosses or touches, as cut parameters on each. Pieces
        /// are swept in order of their left edge, so only pairs whose boxes overlap are compared.
        /// </summary>
        void FindMeetings()
        {
            int n = segs.Count;
            var boxes = new Box[n];
            var order = new int[n];
            for (int i = 0; i < n; i++)
            {
                boxes[i] = segs[i].Bounds;
                order[i] = i;
            }
            Array.Sort(order, (x, y) => boxes[x].X0.CompareTo(boxes[y].X0));
            var hits = new List<Vec2>();
            for (int oi = 0; oi < n; oi++)
            {
                int i = order[oi];
                for (int oj = oi + 1; oj < n && boxes[order[oj]].X0 <= boxes[i].X1 + eps; oj++)
                {
                    int j = order[oj];
                    if (boxes[j].Y0 > boxes[i].Y1 + eps || boxes[j].Y1 < boxes[i].Y0 - eps)
                    {
                        continue;
                    }
                    Seg a = segs[i];
                    Seg b = segs[j];
                    // An end lying on the other piece is a T-junction, or the start of an overlap
                    // of collinear pieces; the other piece is cut there at the end's own point.
                    TouchEnd(a.A, j);
                    TouchEnd(a.B, j);
                    TouchEnd(b.A, i);
                    TouchEnd(b.B, i);
                    hits.Clear();
                    Seg.Crossings(a, b, eps, hits);
                    foreach (var p in hits)
                    {
                        // A meeting next to an end was handled by TouchEnd or is joined with the
                        // end as one vertex.
                        if (NearEnd(a, p) || NearEnd(b, p))
                        {
                            continue;
                        }
                        double da;
                        double db;
                        double ta = a.Project(p, out da);
                        double tb = b.Project(p, out db);
                        if (da <= eps && db <= eps)
                        {
                            Cut(i, ta, p);
                            Cut(j, tb, p);
                        }
                    }
                }
            }
        }

        bool NearEnd(Seg s, Vec2 p) => p.DistanceTo(s.A) <= eps || p.DistanceTo(s.B) <= eps;

        void TouchEnd(Vec2 p, int k)
        {
            if (NearEnd(segs[k], p))
            {
                return;
            }
            double d;
            double t = segs[k].Project(p, out d);
            if (d <= eps)
            {
                Cut(k, t, p);
            }
        }

        void Cut(int k, double t, Vec2 p)
        {
            (cuts[k] ?? (cuts[k] = new List<(double T, Vec2 P)>())).Add((t, p));
        }

        /// <summary>
        /// Cuts every piece at its meetings into edges between merged vertices. Both pieces of a
        /// meeting are cut at the same point, so they share the vertex.
        /// </summary>
        void BuildEdges()
        {
            // Midpoints of the edges already made between two vertices, to drop duplicates where
            // pieces overlap.
            var made = new Dictionary<(int, int), List<Vec2>>();
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i];
                var list = cuts[i] ?? new List<(double T, Vec2 P)>();
                list.Sort((x, y) => x.T.CompareTo(y.T));
                list.Add((1.0, s.B));
                double t0 = 0.0;
                int v0 = Vertex(s.A);
                foreach (var c in list)
                {
                    int v1 = Vertex(c.P);
                    // Cuts that merge into one vertex make no edge; the next edge then starts
                    // from the earlier cut, so no part of an arc's sweep is lost.
                    if (v1 == v0)
                    {
                        continue;
                    }
                    double bulge = s.IsArc ? Math.Tan(s.Sweep * (c.T - t0) / 4.0) : 0.0;
                    Vec2 mid = new Seg(verts[v0], verts[v1], bulge, 0).PointAt(0.5);
                    var key = v0 < v1 ? (v0, v1) : (v1, v0);
                    List<Vec2> mids;
                    if (!made.TryGetValue(key, out mids))
                    {
                        made[key] = mids = new List<Vec2>();
                    }
                    if (!mids.Exists(m => m.DistanceTo(mid) <= 2.0 * eps))
                    {
                        mids.Add(mid);
                        eu.Add(v0);
                        ev.Add(v1);
                        eb.Add(bulge);
                    }
                    t0 = c.T;
                    v0 = v1;
                }
            }
        }

        /// <summary>The vertex within eps of p, made when there is none (a grid of eps cells).</summary>
        int Vertex(Vec2 p)
        {
            long cx = (long)Math.Floor(p.X / eps);
            long cy = (long)Math.Floor(p.Y / eps);
            for (long x = cx - 1; x <= cx + 1; x++)
            {
                for (long y = cy - 1; y <= cy + 1; y++)
                {
                    List<int> cell;
                    if (grid.TryGetValue((x, y), out cell))
                    {
                        foreach (int v in cell)
                        {
                            if (verts[v].DistanceTo(p) <= eps)
                            {
                                return v;
                            }
                        }
                    }
                }
            }
            List<int> own;
            if (!grid.TryGetValue((cx, cy), out own))
            {
                grid[(cx, cy)] = own = new List<int>();
            }
            own.Add(verts.Count);
            verts.Add(p);
            return verts.Count - 1;
        }

        /// <summary>
        /// Removes dangling edges (and whole trees of them) by peeling vertices left with one
        /// edge, since no closed loop can run along them. Returns which edges stay.
        /// </summary>
        bool[] Prune()
        {
            int m = eu.Count;
            var alive = new bool[m];
            var deg = new int[verts.Count];
            var at = new List<int>[verts.Count];
            for (int e = 0; e < m; e++)
            {
                alive[e] = true;
                foreach (int v in new[] { eu[e], ev[e] })
                {
                    deg[v]++;
                    (at[v] ?? (at[v] = new List<int>())).Add(e);
                }
            }
            var stack = new Stack<int>();
            for (int v = 0; v < verts.Count; v++)
            {
                if (deg[v] == 1)
                {
                    stack.Push(v);
                }
            }
            while (stack.Count > 0)
            {
                int v = stack.Pop();
                if (deg[v] != 1)
                {
                    continue;
                }
                int e = at[v].Find(x => alive[x]);
                alive[e] = false;
                deg[eu[e]]--;
                deg[ev[e]]--;
                int other = eu[e] == v ? ev[e] : eu[e];
                if (deg[other] == 1)
                {
                    stack.Push(other);
                }
            }
            return alive;
        }

        /// <summary>
        /// Walks every face. Half-edge 2e runs along edge e, 2e+1 back. At each vertex the
        /// outgoing half-edges are sorted counter-clockwise by their direction there; arriving
        /// by h, the walk leaves by the half-edge just clockwise of h's reverse, which keeps the
        /// face on the left.
        /// </summary>
        void WalkFaces(bool[] alive)
        {
            int m = eu.Count;
            var group = new int[verts.Count];
            for (int v = 0; v < group.Length; v++)
            {
                group[v] = v;
            }
            var outs = new List<int>[verts.Count];
            var angle = new double[2 * m];
            var bend = new double[2 * m];
            for (int e = 0; e < m; e++)
            {
                if (!alive[e])
                {
                    continue;
                }
                int ra = Find(group, eu[e]);
                int rb = Find(group, ev[e]);
                group[ra] = rb;
                for (int h = 2 * e; h <= 2 * e + 1; h++)
                {
                    Vec2 chord = verts[To(h)] - verts[From(h)];
                    double b = Bulge(h);
                    // An arc leaves its start turned from the chord by half its sweep, towards
                    // the side it bows out to.
                    double a = chord.Rotate(-2.0 * Math.Atan(b)).Angle;
                    // Directions just above -π are moved next to +π so a tangent pair stays together.
                    angle[h] = a <= -Math.PI + AngleTie ? a + 2.0 * Math.PI : a;
                    // Signed curvature 1/r, positive turning left.
                    bend[h] = 4.0 * b / (chord.Length * (1.0 + b * b));
                    (outs[From(h)] ?? (outs[From(h)] = new List<int>())).Add(h);
                }
            }
            var pos = new int[2 * m];
            foreach (var list in outs)
            {
                if (list == null)
                {
                    continue;
                }
                // Of two tangent half-edges the one curving more to the left lies
                // counter-clockwise of the other just past the vertex.
                list.Sort((x, y) => Math.Abs(angle[x] - angle[y]) <= AngleTie && bend[x] != bend[y]
                    ? bend[x].CompareTo(bend[y]) : angle[x].CompareTo(angle[y]));
                for (int i = 0; i < list.Count; i++)
                {
                    pos[list[i]] = i;
                }
            }
            var seen = new bool[2 * m];
            for (int h0 = 0; h0 < 2 * m; h0++)
            {
                if (!alive[h0 / 2] || seen[h0])
                {
                    continue;
                }
                var pts = new List<Vec2>();
                var bulges = new List<double>();
                int h = h0;
                do
                {
                    seen[h] = true;
                    pts.Add(verts[From(h)]);
                    bulges.Add(Bulge(h));
                    var list = outs[To(h)];
                    h = list[(pos[h ^ 1] + list.Count - 1) % list.Count];
                }
                while (h != h0);
                var f = new Face { Loop = new Loop(pts, bulges), Group = Find(group, From(h0)) };
                faces.Add(f);
                // Each group has one unbounded face; it is the one with the most negative area.
                Face rim;
                if (f.Loop.SignedArea < 0.0 && (!rims.TryGetValue(f.Group, out rim) || f.Loop.SignedArea < rim.Loop.SignedArea))
                {
                    rims[f.Group] = f;
                }
            }
        }

        int From(int h) => (h & 1) == 0 ? eu[h / 2] : ev[h / 2];

        int To(int h) => (h & 1) == 0 ? ev[h / 2] : eu[h / 2];

        double Bulge(int h) => (h & 1) == 0 ? eb[h / 2] : -eb[h / 2];

        static int Find(int[] parent, int v)
        {
            while (parent[v] != v)
            {
                parent[v] = parent[parent[v]];
                v = parent[v];
            }
            return v;
        }
    }
}
