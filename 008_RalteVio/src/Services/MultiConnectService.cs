/*
 * Connects the free piping and HVAC end connectors of selected equipment to chosen straight pipes
 * or ducts (the mains) by drawing orthogonal branch segments and joining them with Revit fittings.
 * Run first builds jobs: BuildJobs gathers eligible connectors, and AssignMains pairs each
 * connector with at most one main through several geometric strategies that share used-connector
 * and used-main sets. Inside one TransactionGroup it then aligns each main in its own transaction
 * and connects each job in its own transaction, collecting one text message per failure.
 * WarningSwallower, a failure preprocessor with static state, deletes warnings and short-curve
 * errors and records their texts for those messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace RalteVio.Services;

internal static partial class MultiConnectService
{
    private const double AxisEpsilon = 0.02;
    /// <summary>
    /// General coordinate tolerance in internal length units. It is used for point coincidence, for
    /// route point merging, and (times ten) by EndConnected when it decides whether a connected
    /// connector sits at a given end.
    /// </summary>
    private const double PointEpsilon = 0.0001;
    /// <summary>
    /// Dot-product threshold for treating two unit vectors as parallel, about 5.7 degrees. Relaxed
    /// route validation drops it to 0.95.
    /// </summary>
    private const double DirectionAlign = 0.995;
    /// <summary>
    /// Largest absolute dot product for a route turn or final leg to count as a right angle, about
    /// 1.15 degrees off perpendicular. Relaxed validation allows 0.08.
    /// </summary>
    private const double OrthoDotMax = 0.02;
    /// <summary>
    /// A unit vector whose largest component reaches this value (within about 11.5 degrees of an
    /// axis) is snapped to that signed world axis. RouteIsValid also uses it as the
    /// parallel-to-main capture limit.
    /// </summary>
    private const double PrincipalSnap = 0.98;

    /// <summary>
    /// Counts End-type connectors. Curve-type and other connectors are ignored, and a null element
    /// or one without an MEP model or connector manager yields 0. BuildJobs skips any equipment
    /// whose count is below two.
    /// </summary>
    public static int PhysicalConnectorCount(FamilyInstance equipment)
    {
        int count = 0;
        ConnectorManager manager = equipment?.MEPModel?.ConnectorManager;
        if (manager == null)
        {
            return 0;
        }
        foreach (Connector connector in manager.Connectors)
        {
            if (connector.ConnectorType == ConnectorType.End)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Builds all jobs before touching the document, so when nothing can be paired it returns the
    /// failures without opening any transaction. Alignment runs for every main before any branch is
    /// drawn, so each connect step routes against final main geometry.
    /// </summary>
    public static MultiConnectResult Run(Document doc, IList<MEPCurve> mains, IList<FamilyInstance> equipment)
    {
        MultiConnectResult result = new MultiConnectResult();
        List<Job> jobs = BuildJobs(mains, equipment, result.Failures);
        if (jobs.Count == 0)
        {
            return result;
        }
        using (TransactionGroup group = new TransactionGroup(doc, "Мультиподключение"))
        {
            group.Start();
            // For each main id, this holds the element ids ConnectJob may search for the nearest
            // piece of that main. It starts with the main itself and grows with ids that
            // ConnectJob returns, which are the pieces split off by a tee, so a later job on the
            // same main still finds the piece nearest its connector.
            Dictionary<long, List<ElementId>> partsByMain = new Dictionary<long, List<ElementId>>();
            foreach (Job job in jobs)
            {
                if (!partsByMain.ContainsKey(job.MainId))
                {
                    partsByMain.Add(job.MainId, new List<ElementId> { job.Main.Id });
                }
            }
            // Each main is aligned in its own transaction, so a failure marks only that main's
            // jobs as failed and the remaining mains are still aligned and connected.
            foreach (List<Job> mainJobs in GroupByMain(jobs))
            {
                using (Transaction alignTransaction = new Transaction(doc, "Мультиподключение — выравнивание"))
                {
                    alignTransaction.Start();
                    ApplyFailureHandling(alignTransaction);
                    try
                    {
                        AlignGroup(doc, mainJobs);
                        // Commit can come back as not committed without throwing, for example when
                        // WarningSwallower asks for a rollback. All jobs of the main are then
                        // excluded from connection.
                        if (alignTransaction.Commit() != TransactionStatus.Committed)
                        {
                            foreach (Job job in mainJobs)
                            {
                                MarkAlignFailed(job, result.Failures, "Не удалось выровнять магистраль");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception may occur before or after Commit was attempted, so the
                        // transaction is rolled back only if it is still open.
                        if (alignTransaction.GetStatus() == TransactionStatus.Started)
                        {
                            alignTransaction.RollBack();
                        }
                        string reason = Reason(ex);
                        foreach (Job job in mainJobs)
                        {
                            MarkAlignFailed(job, result.Failures, reason);
                        }
                    }
                }
            }
            // Shortest branch leg that the routing keeps: eight times Revit's short-curve
            // tolerance, but never below 0.02 / 0.3048, about 0.0656 (20 mm in the Revit API's
            // internal feet). With a tolerance of 0.01, 8 × 0.01 = 0.08 wins.
            double minLength = System.Math.Max(doc.Application.ShortCurveTolerance * 8, 0.02 / 0.3048);
            foreach (Job job in jobs)
            {
                // Jobs whose main could not be aligned are not connected and already have a
                // failure message.
                if (job.Failed)
                {
                    continue;
                }
                using (Transaction connectTransaction = new Transaction(doc, "Мультиподключение"))
                {
                    connectTransaction.Start();
                    ApplyFailureHandling(connectTransaction);
                    try
                    {
                        // The notes are static and shared, so they are cleared before each job.
                        // This keeps messages from an earlier job out of this job's failure text.
                        WarningSwallower.Reset();
                        ElementId createdPartId = ConnectJob(doc, job, partsByMain[job.MainId], minLength);
                        if (connectTransaction.Commit() != TransactionStatus.Committed)
                        {
                            // When the commit is refused, the texts the preprocessor recorded for
                            // this transaction explain why. The fixed text is used only when none
                            // were recorded.
                            result.Failures.Add(Describe(job, WarningSwallower.Describe("Ошибка соединений Revit при подключении")));
                            continue;
                        }
                        // A split-off main piece is recorded only after its transaction commits,
                        // so ids from rolled-back work never enter the search list.
                        if (createdPartId != null && createdPartId != ElementId.InvalidElementId)
                        {
                            partsByMain[job.MainId].Add(createdPartId);
                        }
                        result.Connected++;
                    }
                    catch (Exception ex)
                    {
                        // The transaction can be left Started, or in Error after a failed commit.
                        // Both are rolled back before the failure is recorded.
                        if (connectTransaction.GetStatus() == TransactionStatus.Started ||
                            connectTransaction.GetStatus() == TransactionStatus.Error)
                        {
                            connectTransaction.RollBack();
                        }
                        result.Failures.Add(Describe(job, Reason(ex)));
                    }
                }
            }
            // If no job connected, the whole group is discarded, including any main alignment.
            // Otherwise Assimilate merges all inner transactions into one undo step.
            if (result.Connected == 0)
            {
                group.RollBack();
            }
            else
            {
                group.Assimilate();
            }
        }
        return result;
    }

    /// <summary>
    /// Installs WarningSwallower on a transaction that has already started. The options object is
    /// read, changed and written back because changes to it take effect only through
    /// SetFailureHandlingOptions.
    /// </summary>
    private static void ApplyFailureHandling(Transaction transaction)
    {
        FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
        // Короткие врезки и прочие предупреждения не должны рвать транзакцию целиком.
        options.SetFailuresPreprocessor(new WarningSwallower());
        options.SetClearAfterRollback(true);
        options.SetForcedModalHandling(true);
        transaction.SetFailureHandlingOptions(options);
    }

    /// <summary>
    /// Idempotent per job: a job already marked failed gets no second message, even if several
    /// mains or retries report on it.
    /// </summary>
    private static void MarkAlignFailed(Job job, List<string> failures, string reason)
    {
        if (job.Failed)
        {
            return;
        }
        job.Failed = true;
        failures.Add(Describe(job, reason));
    }

    /// <summary>
    /// Collects one Pending entry for each End connector that is unconnected, in the piping or HVAC
    /// domain, has a non-zero size, and has a coordinate-system direction. Equipment that is null
    /// or has fewer than two End connectors is skipped silently. Connectors of other domains are
    /// skipped without a message, while size and direction problems are reported per connector.
    /// </summary>
    private static List<Job> BuildJobs(IList<MEPCurve> mains, IList<FamilyInstance> equipment, List<string> failures)
    {
        List<Pending> pending = new List<Pending>();
        foreach (FamilyInstance single in equipment)
        {
            if (single == null || PhysicalConnectorCount(single) < 2)
            {
                continue;
            }
            ElementId levelId = LevelOf(single);
            ConnectorManager manager = single.MEPModel?.ConnectorManager;
            if (manager == null)
            {
                continue;
            }
            foreach (Connector connector in manager.Connectors)
            {
                if (connector.ConnectorType != ConnectorType.End || connector.IsConnected)
                {
                    continue;
                }
                if (connector.Domain != Domain.DomainPiping && connector.Domain != Domain.DomainHvac)
                {
                    continue;
                }
                string sizeError = SizeError(connector);
                if (sizeError != null)
                {
                    failures.Add(Describe(single, connector.Id, sizeError));
                    continue;
                }
                if (!TryConnectorDirection(connector, out XYZ direction))
                {
                    failures.Add(Describe(single, connector.Id, "У коннектора нет направления"));
                    continue;
                }
                // The origin, direction, classification and level are captured here, before any
                // document change, and later jobs are built from these values.
                pending.Add(new Pending
                {
                    Equipment = single,
                    ConnectorId = connector.Id,
                    Origin = connector.Origin,
                    Direction = direction.Normalize(),
                    Domain = connector.Domain,
                    Classification = ClassificationOf(connector),
                    LevelId = levelId,
                    PhaseId = single.CreatedPhaseId
                });
            }
        }
        // Sorting by equipment id, then connector id, makes pairing independent of the selection
        // order. The same selection therefore always gives the same jobs.
        pending.Sort((left, right) =>
        {
            int result = RevitElementId.Long(left.Equipment.Id).CompareTo(RevitElementId.Long(right.Equipment.Id));
            return result == 0 ? left.ConnectorId.CompareTo(right.ConnectorId) : result;
        });
        return AssignMains(mains, pending, failures);
    }

    /// <summary>
    /// First every same-domain, same-system, straight main is scored against every pending
    /// connector. Connectors are then grouped by facing direction: groups of two or more are paired
    /// by their order across the group, and single connectors by best score. Whatever is left is
    /// paired by PairLeftovers. Connectors still unpaired get a failure message only if some main
    /// of their domain was offered.
    /// </summary>
    private static List<Job> AssignMains(IList<MEPCurve> mains, List<Pending> pending, List<string> failures)
    {
        // Null mains are dropped and the rest sorted by id, so every later loop over mains runs in
        // a fixed order.
        List<MEPCurve> allOnce = new List<MEPCurve>();
        foreach (MEPCurve item in mains)
        {
            if (item != null)
            {
                allOnce.Add(item);
            }
        }
        allOnce.Sort((left, right) => RevitElementId.Long(left.Id).CompareTo(RevitElementId.Long(right.Id)));
        mains = allOnce;
        List<Job> jobs = new List<Job>();
        List<Candidate> candidates = new List<Candidate>();
        for (int index = 0; index < pending.Count; index++)
        {
            Pending item = pending[index];
            foreach (MEPCurve main in mains)
            {
                if (main == null || !SameDomain(item.Domain, main))
                {
                    continue;
                }
                // This flag is set before the system check, so a connector whose only same-domain
                // mains belong to another system still counts as having seen its domain and gets a
                // failure message if left unpaired.
                item.SawDomain = true;
                if (!SameSystem(item.Classification, main))
                {
                    continue;
                }
                if (!TryGetLine(main, out Line line))
                {
                    item.SawCurve = true;
                    continue;
                }
                item.SawLine = true;
                // TryMeasure fails only for a zero-length main. Mains behind the connector still
                // become candidates, carrying a large score penalty.
                if (!TryMeasure(item.Origin, item.Direction, line, out double score, out double along))
                {
                    continue;
                }
                candidates.Add(new Candidate
                {
                    PendingIndex = index,
                    Main = main,
                    MainId = RevitElementId.Long(main.Id),
                    Score = score,
                    Along = along
                });
            }
        }
        // Pending indexes and main ids consumed by any strategy. Every strategy checks both sets
        // before pairing, so each connector and each main ends up in at most one job.
        HashSet<int> usedConnectors = new HashSet<int>();
        HashSet<long> usedMains = new HashSet<long>();
        List<List<int>> groups = DirectionGroups(pending);
        foreach (List<int> group in groups)
        {
            // PreferOrder returns false for single connectors, so together with the next check
            // every group of two or more is paired in order and only single connectors reach
            // PairByAlignment.
            if (PreferOrder(group, pending, mains))
            {
                PairInOrder(group, pending, mains, usedMains, usedConnectors, jobs);
                continue;
            }
            if (group.Count >= 2)
            {
                PairInOrder(group, pending, mains, usedMains, usedConnectors, jobs);
                continue;
            }
            PairByAlignment(group, candidates, pending, usedMains, usedConnectors, jobs);
        }
        // Runs after all groups, so it sees only connectors and mains that no group strategy took.
        PairLeftovers(pending, mains, candidates, usedMains, usedConnectors, jobs);
        for (int index = 0; index < pending.Count; index++)
        {
            if (usedConnectors.Contains(index))
            {
                continue;
            }
            if (!pending[index].SawDomain)
            {
                continue;
            }
            // SawLine true means a straight, matching main existed but none was left for this
            // connector. Otherwise every same-domain main it met was not a straight line, or it
            // met none of its system.
            string reason = pending[index].SawLine
                ? "Нет отдельной ветки для этого коннектора"
                : "Магистраль не является прямым участком";
            failures.Add(Describe(pending[index].Equipment, pending[index].ConnectorId, reason));
        }
        return jobs;
    }

    /// <summary>
    /// Greedy pass for the remaining connectors. It keeps the original candidates whose connector
    /// and main are both still free, and adds fresh candidates for every free connector against
    /// every free straight main of its domain, including other systems. Jobs made here have
    /// SkipAlign set, so AlignGroup leaves their main in place.
    /// </summary>
    private static void PairLeftovers(List<Pending> pending, IList<MEPCurve> mains,
        List<Candidate> candidates, HashSet<long> usedMains, HashSet<int> usedConnectors, List<Job> jobs)
    {
        List<Candidate> recheck = new List<Candidate>();
        foreach (Candidate candidate in candidates)
        {
            if (!usedConnectors.Contains(candidate.PendingIndex) && !usedMains.Contains(candidate.MainId))
            {
                recheck.Add(candidate);
            }
        }
        for (int index = 0; index < pending.Count; index++)
        {
            if (usedConnectors.Contains(index))
            {
                continue;
            }
            Pending item = pending[index];
            foreach (MEPCurve main in mains)
            {
                if (main == null || !SameDomain(item.Domain, main))
                {
                    continue;
                }
                long id = RevitElementId.Long(main.Id);
                if (usedMains.Contains(id))
                {
                    continue;
                }
                if (!TryGetLine(main, out Line line))
                {
                    continue;
                }
                if (!TryMeasure(item.Origin, item.Direction, line, out double score, out double along))
                {
                    continue;
                }
                if (!SameSystem(item.Classification, main))
                {
                    // Mismatched systems still pair but rank behind any matched main ahead of the
                    // connector. Example: matched score 3.0 beats mismatched 0.5 + 100 = 100.5. A
                    // matched main behind the connector (10000 or more) still loses to a
                    // mismatched one in front.
                    score += 100;
                }
                recheck.Add(new Candidate
                {
                    PendingIndex = index,
                    Main = main,
                    MainId = id,
                    Score = score,
                    Along = along
                });
            }
        }
        // Same-system candidates may appear twice in the list. The used-set check below makes the
        // duplicate a no-op.
        recheck.Sort(CompareCandidates);
        foreach (Candidate candidate in recheck)
        {
            if (!usedConnectors.Contains(candidate.PendingIndex) && !usedMains.Contains(candidate.MainId))
            {
                Take(candidate.PendingIndex, candidate.Main, candidate.MainId, pending, usedMains,
                    usedConnectors, jobs).SkipAlign = true;
            }
        }
    }

    /// <summary>
    /// Greedy clustering: the first unused connector is the seed, and every later unused connector
    /// with the same domain and classification whose direction is within about 8.1 degrees of the
    /// seed's (dot at least 0.99) joins its group. Members are compared to the seed only, not to
    /// each other.
    /// </summary>
    private static List<List<int>> DirectionGroups(List<Pending> pending)
    {
        List<List<int>> groups = new List<List<int>>();
        bool[] used = new bool[pending.Count];
        for (int seed = 0; seed < pending.Count; seed++)
        {
            if (used[seed])
            {
                continue;
            }
            List<int> group = new List<int>();
            // The scan starts at the seed itself, so the seed is always its group's first member.
            for (int index = seed; index < pending.Count; index++)
            {
                if (used[index])
                {
                    continue;
                }
                if (pending[seed].Domain != pending[index].Domain ||
                    pending[seed].Classification != pending[index].Classification)
                {
                    continue;
                }
                if (pending[seed].Direction.DotProduct(pending[index].Direction) < 0.99)
                {
                    continue;
                }
                used[index] = true;
                group.Add(index);
            }
            groups.Add(group);
        }
        // Larger groups come first, so they claim mains before single connectors. Ties are ordered
        // by the seed's connector id.
        groups.Sort((left, right) =>
        {
            int countResult = right.Count.CompareTo(left.Count);
            if (countResult != 0)
            {
                return countResult;
            }
            return pending[left[0]].ConnectorId.CompareTo(pending[right[0]].ConnectorId);
        });
        return groups;
    }

    /// <summary>
    /// Decides whether a group of parallel connectors should be matched to mains by their order
    /// across the group. Only mains whose midpoint is not more than 0.05 behind the group centroid
    /// count. The answer is yes when at least half of two or more such mains run roughly along the
    /// group's lateral axis, or when their midpoints spread more than 1/12 across it. Otherwise it
    /// is yes when, for at least half the connectors, the best and second-best mains are nearly
    /// tied.
    /// </summary>
    private static bool PreferOrder(List<int> group, List<Pending> pending, IList<MEPCurve> mains)
    {
        if (group.Count < 2)
        {
            return false;
        }
        XYZ direction = pending[group[0]].Direction;
        XYZ centroid = XYZ.Zero;
        foreach (int index in group)
        {
            centroid += pending[index].Origin;
        }
        centroid /= group.Count;
        int pipes = 0;
        int upright = 0;
        double minDepth = double.MaxValue;
        double maxDepth = double.MinValue;
        // The lateral axis is the direction in which the group's connectors are spread, given a
        // fixed sign by OrientUp.
        XYZ units = OrientUp(LateralAxis(group, pending, direction));
        Domain domain = pending[group[0]].Domain;
        MEPSystemClassification classification = pending[group[0]].Classification;
        foreach (MEPCurve main in mains)
        {
            if (main == null || !SameDomain(domain, main) || !SameSystem(classification, main) ||
                !TryGetLine(main, out Line line))
            {
                continue;
            }
            XYZ mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
            if ((mid - centroid).DotProduct(direction) < -0.05)
            {
                continue;
            }
            pipes++;
            // An absolute dot product above 0.85 puts the main within about 32 degrees of the
            // lateral axis.
            if (System.Math.Abs((line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize().DotProduct(units)) > 0.85)
            {
                upright++;
            }
            double sample = mid.DotProduct(units);
            if (sample < minDepth)
            {
                minDepth = sample;
            }
            if (sample > maxDepth)
            {
                maxDepth = sample;
            }
        }
        // Example: three mains in front, two of them along the lateral axis: 2 × 2 = 4 ≥ 3, so
        // order wins.
        if (pipes >= 2 && upright * 2 >= pipes)
        {
            return true;
        }
        if (pipes >= 2 && (maxDepth - minDepth) > 1.0 / 12.0)
        {
            return true;
        }
        int aligned = 0;
        foreach (int index in group)
        {
            double own = double.MaxValue;
            double next = double.MaxValue;
            Pending item = pending[index];
            foreach (MEPCurve main in mains)
            {
                if (main == null || !SameDomain(item.Domain, main) ||
                    !SameSystem(item.Classification, main) || !TryGetLine(main, out Line line))
                {
                    continue;
                }
                XYZ mid = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
                if ((mid - item.Origin).DotProduct(item.Direction) < -0.05)
                {
                    continue;
                }
                if (!TryMeasure(item.Origin, item.Direction, line, out double score, out double _))
                {
                    continue;
                }
                // Keeps the two smallest scores seen. Example: scores 0.5, 0.6 and 2.0 leave own
                // 0.5 and next 0.6.
                if (score < own)
                {
                    next = own;
                    own = score;
                }
                else if (score < next)
                {
                    next = score;
                }
            }
            // With own 0.5 and next 0.6, the gap 0.1 is under 1.8 / 12 = 0.15, so the connector
            // counts as ambiguous. A connector with fewer than two measurable mains never counts.
            if (next < double.MaxValue && (next - own) < (1.8 / 12.0))
            {
                aligned++;
            }
        }
        // Example: a group of three with two ambiguous connectors gives 4 ≥ 3, so true.
        return aligned * 2 >= group.Count;
    }

    /// <summary>
    /// Sorts the group's connectors by position along the oriented lateral axis. Free same-domain,
    /// same-system straight mains that are not nearly parallel to the connectors and not wholly
    /// behind the centroid become slots. If the connectors are spread sideways, slots are ordered
    /// by lateral position, trimmed to the best-fitting window and possibly reversed; if not, they
    /// are ordered by depth ahead of the group. The nth connector then takes the nth slot.
    /// </summary>
    private static void PairInOrder(List<int> group, List<Pending> pending, IList<MEPCurve> mains,
        HashSet<long> usedMains, HashSet<int> usedConnectors, List<Job> jobs)
    {
        XYZ direction = pending[group[0]].Direction;
        XYZ orderAxis = OrientUp(LateralAxis(group, pending, direction));
        XYZ centroidPoint = XYZ.Zero;
        foreach (int index in group)
        {
            centroidPoint += pending[index].Origin;
        }
        centroidPoint /= group.Count;
        List<int> byOrder = new List<int>(group);
        byOrder.Sort((left, right) => BankKey(pending[left].Origin, orderAxis).CompareTo(BankKey(pending[right].Origin, orderAxis)));
        List<PipeSlot> slots = new List<PipeSlot>();
        Domain domain = pending[group[0]].Domain;
        MEPSystemClassification classification = pending[group[0]].Classification;
        foreach (MEPCurve main in mains)
        {
            if (main == null || !SameDomain(domain, main) || !SameSystem(classification, main))
            {
                continue;
            }
            long id = RevitElementId.Long(main.Id);
            if (usedMains.Contains(id) || !TryGetLine(main, out Line line))
            {
                continue;
            }
            XYZ a = line.GetEndPoint(0);
            XYZ b = line.GetEndPoint(1);
            XYZ axis = b - a;
            if (axis.GetLength() < 1e-9)
            {
                continue;
            }
            axis = axis.Normalize();
            // An absolute dot product above 0.75 (within about 41 degrees) means the main runs
            // along the connectors' facing direction, and a branch could not meet it sideways.
            if (System.Math.Abs(axis.DotProduct(direction)) > 0.75)
            {
                continue;
            }
            double startProjection = (a - centroidPoint).DotProduct(direction);
            double endProjection = (b - centroidPoint).DotProduct(direction);
            // A main is dropped only when both of its ends lie more than 0.05 behind the centroid
            // along the facing direction.
            if (startProjection < -0.05 && endProjection < -0.05)
            {
                continue;
            }
            // Projects the centroid onto the main's infinite line. The slot's Order is that
            // point's lateral position, so mains are compared where the branches would reach them,
            // not at their midpoints.
            double along = (centroidPoint - a).DotProduct(axis);
            XYZ plane = a + axis * along;
            XYZ mid = (a + b) * 0.5;
            slots.Add(new PipeSlot
            {
                Main = main,
                Id = id,
                Depth = (mid - centroidPoint).DotProduct(direction),
                Order = BankKey(plane, orderAxis)
            });
        }
        if (slots.Count == 0 || byOrder.Count == 0)
        {
            return;
        }
        // True when the first and last connectors differ by more than 1/12 along the lateral axis.
        // In that case ordering by lateral position is meaningful; otherwise slots fall back to
        // depth order.
        bool tiltedRun = System.Math.Abs(BankKey(pending[byOrder[byOrder.Count - 1]].Origin, orderAxis)
            - BankKey(pending[byOrder[0]].Origin, orderAxis)) > 1.0 / 12.0;
        if (tiltedRun)
        {
            slots.Sort((left, right) =>
            {
                int order = left.Order.CompareTo(right.Order);
                return order == 0 ? left.Id.CompareTo(right.Id) : order;
            });
        }
        else
        {
            // Connectors sitting at one lateral position are paired with mains from nearest to
            // farthest along the facing direction.
            slots.Sort((left, right) => left.Depth.CompareTo(right.Depth));
        }
        if (tiltedRun && slots.Count > byOrder.Count)
        {
            // With more mains than connectors, only the consecutive run of slots that best matches
            // the connectors' spacing is kept.
            slots = BestOrderWindow(byOrder, slots, pending, orderAxis);
        }
        // Compares the sum of squared lateral mismatches for both slot orders. The second Reverse
        // restores the original order when forward costs no more, so ties keep the forward order.
        if (tiltedRun && slots.Count >= 2 && byOrder.Count >= 2)
        {
            double forward = PairingCost(byOrder, slots, pending, orderAxis);
            slots.Reverse();
            double backward = PairingCost(byOrder, slots, pending, orderAxis);
            if (forward <= backward)
            {
                slots.Reverse();
            }
        }
        // Surplus connectors or slots stay unpaired here and remain available to PairLeftovers.
        int count = System.Math.Min(byOrder.Count, slots.Count);
        for (int step = 0; step < count; step++)
        {
            Take(byOrder[step], slots[step].Main, slots[step].Id, pending, usedMains, usedConnectors, jobs).SkipAlign = false;
        }
    }

    /// <summary>
    /// Signed position of a point along the ordering axis, used as the sort key for connectors and
    /// slots.
    /// </summary>
    private static double BankKey(XYZ point, XYZ orderAxis)
    {
        return point.DotProduct(orderAxis);
    }

    /// <summary>
    /// Slides a window of connectors.Count consecutive slots, already sorted by Order, and scores
    /// each as the sum of squared differences between connector keys and slot Orders plus 0.05 ×
    /// mean slot depth. The lowest score wins, with ties going to the earliest window. Example:
    /// keys 0, 1, 2 and slot Orders 0, 1, 2, 3 at depth 1 score 0.05 for start 0 and 3.05 for start
    /// 1.
    /// </summary>
    private static List<PipeSlot> BestOrderWindow(List<int> connectors, List<PipeSlot> pipes,
        List<Pending> pending, XYZ orderAxis)
    {
        int need = connectors.Count;
        if (pipes.Count <= need)
        {
            return pipes;
        }
        int bestStart = 0;
        double bestScore = double.MaxValue;
        for (int start = 0; start <= pipes.Count - need; start++)
        {
            double scatter = 0;
            double depth = 0;
            for (int step = 0; step < need; step++)
            {
                double key = BankKey(pending[connectors[step]].Origin, orderAxis);
                double diff = key - pipes[start + step].Order;
                scatter += diff * diff;
                depth += pipes[start + step].Depth;
            }
            // В равной по порядку тройке предпочтительнее та, что ближе к центру
            // скопления: лишняя механическая труба стоит дальше, чем своя.
            scatter += depth / need * 0.05;
            if (scatter < bestScore)
            {
                bestScore = scatter;
                bestStart = start;
            }
        }
        return pipes.GetRange(bestStart, need);
    }

    /// <summary>
    /// Sum of squared differences between the nth connector's lateral key and the nth slot's Order,
    /// over the shorter of the two lists. It is used only to compare one slot order with its
    /// reverse.
    /// </summary>
    private static double PairingCost(List<int> connectors, List<PipeSlot> pipes,
        List<Pending> pending, XYZ orderAxis)
    {
        int need = System.Math.Min(connectors.Count, pipes.Count);
        double total = 0;
        for (int step = 0; step < need; step++)
        {
            double diff = BankKey(pending[connectors[step]].Origin, orderAxis) - pipes[step].Order;
            total += diff * diff;
        }
        return total;
    }

    /// <summary>
    /// Greedy pairing of still-free connectors with still-free slots, ranked by squared TryMeasure
    /// score. Mains behind the connector (along below -0.05) add 2500 plus 10 per unit behind, and
    /// 0.02 per unit ahead slightly favours nearer mains. Example: score 0.3 at along 2 ranks as
    /// 0.09 + 0.04 = 0.13. Jobs made here have SkipAlign set.
    /// </summary>
    private static void AssignRemainingByGap(List<int> connectors, List<PipeSlot> pipes,
        List<Pending> pending, HashSet<long> usedMains, HashSet<int> usedConnectors, List<Job> jobs)
    {
        List<(int Connector, PipeSlot Pipe, double Score)> candidates = new List<(int, PipeSlot, double)>();
        foreach (int index in connectors)
        {
            if (usedConnectors.Contains(index))
            {
                continue;
            }
            Pending item = pending[index];
            foreach (PipeSlot slot in pipes)
            {
                if (usedMains.Contains(slot.Id) || !TryGetLine(slot.Main, out Line line))
                {
                    continue;
                }
                if (!TryMeasure(item.Origin, item.Direction, line, out double score, out double along))
                {
                    continue;
                }
                double value = score * score;
                if (along < -0.05)
                {
                    value += 2500 + System.Math.Abs(along) * 10;
                }
                value += System.Math.Max(0, along) * 0.02;
                candidates.Add((index, slot, value));
            }
        }
        candidates.Sort((left, right) => left.Score.CompareTo(right.Score));
        foreach ((int Index, PipeSlot Pipe, double Score) in candidates)
        {
            if (!usedConnectors.Contains(Index) && !usedMains.Contains(Pipe.Id))
            {
                Take(Index, Pipe.Main, Pipe.Id, pending, usedMains, usedConnectors, jobs).SkipAlign = true;
            }
        }
    }

    /// <summary>
    /// Returns the axis used to order mains across a bank. When the connectors' lateral axis is
    /// nearly vertical (|Z| above 0.85), it returns instead the horizontal direction of the summed
    /// offsets from the centroid to each main's nearest point. If that sum is negligible it returns
    /// the horizontal perpendicular to the facing direction, or BasisX when the facing direction is
    /// vertical. Otherwise the connector axis is returned unchanged.
    /// </summary>
    private static XYZ PipeBankAxis(List<PipeSlot> pipes, XYZ direction, XYZ connectorAxis, XYZ centroid)
    {
        if (System.Math.Abs(connectorAxis.Z) > 0.85)
        {
            XYZ fallback = direction.CrossProduct(XYZ.BasisZ);
            if (fallback.GetLength() < 1e-6)
            {
                fallback = XYZ.BasisX;
            }
            fallback = fallback.Normalize();
            XYZ sum = XYZ.Zero;
            foreach (PipeSlot slot in pipes)
            {
                if (!TryGetLine(slot.Main, out Line line))
                {
                    continue;
                }
                XYZ anchorPoint = PipeAnchor(line, centroid);
                sum += new XYZ(anchorPoint.X - centroid.X, anchorPoint.Y - centroid.Y, 0);
            }
            XYZ sidesFirst = new XYZ(sum.X, sum.Y, 0);
            if (sidesFirst.GetLength() > PointEpsilon)
            {
                return sidesFirst.Normalize();
            }
            return fallback;
        }
        return connectorAxis;
    }

    /// <summary>
    /// Like BestOrderWindow, but each window's cost comes from geometry: squared TryMeasure score
    /// per pair (1e6 when unmeasurable), the behind penalty, 0.01 per unit ahead, and twice the
    /// difference between the window's Order span and the connectors' span along connectorAxis.
    /// Example: connectors 1.0 apart against a window spanning 1.2 add 0.4. Fewer slots than
    /// connectors returns a copy of all of them.
    /// </summary>
    private static List<PipeSlot> BestGeometricWindow(List<int> connectors, List<PipeSlot> pipes,
        List<Pending> pending, XYZ connectorAxis)
    {
        int need = connectors.Count;
        if (need <= 0)
        {
            return new List<PipeSlot>();
        }
        if (pipes.Count <= need)
        {
            return new List<PipeSlot>(pipes);
        }
        double expectedSpacing = 0;
        if (need >= 2)
        {
            double firstKey = pending[connectors[0]].Origin.DotProduct(connectorAxis);
            double lastKey = pending[connectors[need - 1]].Origin.DotProduct(connectorAxis);
            expectedSpacing = System.Math.Abs(lastKey - firstKey);
        }
        int bestStart = 0;
        double bestScore = double.MaxValue;
        for (int start = 0; start <= pipes.Count - need; start++)
        {
            double cost = 0;
            for (int step = 0; step < need; step++)
            {
                Pending item = pending[connectors[step]];
                if (!TryGetLine(pipes[start + step].Main, out Line line) ||
                    !TryMeasure(item.Origin, item.Direction, line, out double score, out double along))
                {
                    score = 1e6;
                    along = 0;
                }
                cost += score * score;
                if (along < -0.05)
                {
                    cost += 2500 + System.Math.Abs(along) * 10;
                }
                cost += System.Math.Max(0, along) * 0.01;
            }
            if (need >= 2 && expectedSpacing > PointEpsilon)
            {
                double pipeSpan = System.Math.Abs(pipes[start + need - 1].Order - pipes[start].Order);
                cost += System.Math.Abs(pipeSpan - expectedSpacing) * 2.0;
            }
            if (cost < bestScore)
            {
                bestScore = cost;
                bestStart = start;
            }
        }
        return pipes.GetRange(bestStart, need);
    }

    /// <summary>
    /// Returns the point of the main nearest to from as given by Line.Project, or the nearer
    /// endpoint when Project returns null.
    /// </summary>
    private static XYZ PipeAnchor(Line line, XYZ from)
    {
        IntersectionResult projection = line.Project(from);
        if (projection != null)
        {
            return projection.XYZPoint;
        }
        XYZ a = line.GetEndPoint(0);
        XYZ b = line.GetEndPoint(1);
        return a.DistanceTo(from) <= b.DistanceTo(from) ? a : b;
    }

    /// <summary>
    /// Greedy pairing for a single-connector group from the precomputed, system-matched candidates,
    /// best score first. The resulting jobs keep SkipAlign false, so their main may be shifted to
    /// meet the connector.
    /// </summary>
    private static void PairByAlignment(List<int> group, List<Candidate> candidates, List<Pending> pending,
        HashSet<long> usedMains, HashSet<int> usedConnectors, List<Job> jobs)
    {
        HashSet<int> inGroup = new HashSet<int>(group);
        List<Candidate> rank = new List<Candidate>();
        foreach (Candidate candidate in candidates)
        {
            if (inGroup.Contains(candidate.PendingIndex))
            {
                rank.Add(candidate);
            }
        }
        rank.Sort(CompareCandidates);
        foreach (Candidate candidate in rank)
        {
            if (!usedConnectors.Contains(candidate.PendingIndex) && !usedMains.Contains(candidate.MainId))
            {
                Take(candidate.PendingIndex, candidate.Main, candidate.MainId, pending, usedMains, usedConnectors, jobs);
            }
        }
    }

    /// <summary>
    /// Marks both the connector and the main as used before the job is built, so every later
    /// strategy skips them. The job is returned so the caller can set SkipAlign.
    /// </summary>
    private static Job Take(int pendingIndex, MEPCurve main, long mainId, List<Pending> pending,
        HashSet<long> usedMains, HashSet<int> usedConnectors, List<Job> jobs)
    {
        usedConnectors.Add(pendingIndex);
        usedMains.Add(mainId);
        Pending item = pending[pendingIndex];
        Job job = new Job
        {
            Equipment = item.Equipment,
            ConnectorId = item.ConnectorId,
            Origin = item.Origin,
            Direction = item.Direction,
            Main = main,
            MainId = mainId,
            LevelId = item.LevelId,
            PhaseId = item.PhaseId
        };
        jobs.Add(job);
        return job;
    }

    /// <summary>
    /// Across every pair of connectors, takes the part of their offset perpendicular to the facing
    /// direction, keeping only its horizontal part when that is non-zero, and returns the longest
    /// one normalized. Example: origins (0,0,0) and (2,0,1) facing +Y give (2,0,0), so BasisX. A
    /// single connector or coincident origins give BasisX.
    /// </summary>
    private static XYZ LateralAxis(List<int> group, List<Pending> pending, XYZ direction)
    {
        XYZ best = XYZ.Zero;
        double bestLength = 0;
        for (int outer = 0; outer < group.Count; outer++)
        {
            for (int inner = outer + 1; inner < group.Count; inner++)
            {
                XYZ delta = pending[group[inner]].Origin - pending[group[outer]].Origin;
                XYZ rejected = delta - direction * delta.DotProduct(direction);
                XYZ planar = new XYZ(rejected.X, rejected.Y, 0);
                XYZ candidate = planar.GetLength() > PointEpsilon ? planar : rejected;
                double length = candidate.GetLength();
                if (length > bestLength)
                {
                    bestLength = length;
                    best = candidate;
                }
            }
        }
        if (bestLength <= 1e-6)
        {
            return XYZ.BasisX;
        }
        return best.Normalize();
    }

    /// <summary>
    /// Fixes the sign of an axis so the same geometric axis always gives the same ordering: upward
    /// when it has any Z, otherwise +X, otherwise +Y. Example: (-1,0,0) becomes (1,0,0).
    /// </summary>
    private static XYZ OrientUp(XYZ axis)
    {
        if (axis.Z < -1e-6)
        {
            return axis.Negate();
        }
        if (System.Math.Abs(axis.Z) <= 1e-6 && axis.X < 0)
        {
            return axis.Negate();
        }
        if (System.Math.Abs(axis.Z) <= 1e-6 && System.Math.Abs(axis.X) <= 1e-6 && axis.Y < 0)
        {
            return axis.Negate();
        }
        return axis;
    }

    /// <summary>
    /// Total order on candidates: score, then distance along the connector ray, then main id, then
    /// pending index. The greedy passes therefore give the same result on every run.
    /// </summary>
    private static int CompareCandidates(Candidate left, Candidate right)
    {
        int result = left.Score.CompareTo(right.Score);
        if (result != 0)
        {
            return result;
        }
        result = left.Along.CompareTo(right.Along);
        if (result != 0)
        {
            return result;
        }
        result = left.MainId.CompareTo(right.MainId);
        return result == 0 ? left.PendingIndex.CompareTo(right.PendingIndex) : result;
    }

    /// <summary>
    /// Finds the closest approach between the connector's line (origin plus along × direction) and
    /// the main's infinite line, and returns its distance as score and the ray parameter as along.
    /// For near-parallel lines it uses the distance from the main's start to the ray line, with
    /// along measured to the main's midpoint. Example: origin (0,0,0) facing +X against a main from
    /// (5,-1,1) to (5,1,1) gives along 5 and score 1. A main behind the connector adds 10000.
    /// </summary>
    private static bool TryMeasure(XYZ origin, XYZ direction, Line line, out double score, out double along)
    {
        score = 0;
        along = 0;
        XYZ a = line.GetEndPoint(0);
        XYZ b = line.GetEndPoint(1) - a;
        if (b.GetLength() < 1e-9)
        {
            return false;
        }
        b = b.Normalize();
        direction = direction.Normalize();
        XYZ w = origin - a;
        double ab = direction.DotProduct(b);
        double ad = direction.DotProduct(w);
        double bd = b.DotProduct(w);
        double denom = 1 - ab * ab;
        double lineDist;
        if (denom < 1e-8)
        {
            lineDist = (w - direction * ad).GetLength();
            XYZ center = (line.GetEndPoint(0) + line.GetEndPoint(1)) * 0.5;
            along = (center - origin).DotProduct(direction);
        }
        else
        {
            // Standard closest-points solution for two lines with unit directions: along is the
            // ray parameter and lineParam the main-line parameter, from the main's first endpoint.
            along = (ab * bd - ad) / denom;
            double lineParam = (bd - ab * ad) / denom;
            XYZ rayPoint = origin + direction * along;
            XYZ linePoint = a + b * lineParam;
            lineDist = rayPoint.DistanceTo(linePoint);
        }
        score = lineDist;
        if (along < -1e-4)
        {
            score += 10000;
        }
        return true;
    }

    /// <summary>
    /// Moves and stretches one free main so the connector's ray meets it. Only a single job on a
    /// main with no connections, and without SkipAlign, is shifted. The main is then extended so
    /// its span covers the point where that ray crosses its axis. Throws if the main is not
    /// straight; otherwise returns without change when nothing moves or the result would be too
    /// short.
    /// </summary>
    private static void AlignGroup(Document doc, List<Job> group)
    {
        MEPCurve main = group[0].Main;
        if (!TryGetLine(main, out Line line))
        {
            throw new InvalidOperationException("Магистраль не является прямым участком");
        }
        if (HasConnection(main))
        {
            // Выравниваем только уже свободную магистраль: переносы и разрезы
            // занятой трубы ломали уже законченную пачку при следующем подключении.
            return;
        }
        XYZ a = line.GetEndPoint(0);
        XYZ b = line.GetEndPoint(1);
        XYZ unit = (b - a).Normalize();
        double originalLength = a.DistanceTo(b);
        bool singleConnector = group.Count == 1;
        bool skipAlign = group[0].SkipAlign;
        // The shift is the smallest move, along the common normal of the two lines, that makes the
        // main's line cross the connector's line.
        XYZ delta = !singleConnector || skipAlign || HasConnection(main)
            ? XYZ.Zero
            : ShiftToIntersect(a, unit, group[0].Origin, group[0].Direction);
        XYZ moved = a + delta;
        double lowParam = 0;
        double highParam = originalLength;
        if (singleConnector && !skipAlign)
        {
            foreach (Job job in group)
            {
                // Defaults to the perpendicular projection of the connector origin. It is replaced
                // by the axis parameter where the ray crosses, provided the crossing is not behind
                // the connector. Example: a main spanning 0 to 10 whose crossing is at 12 gets
                // highParam 12 and is lengthened to 12.
                double projection = (job.Origin - moved).DotProduct(unit);
                if (TryAxisParameter(moved, unit, job.Origin, job.Direction, out double lineParam, out double along) && along >= -1e-4)
                {
                    projection = lineParam;
                }
                lowParam = System.Math.Min(lowParam, projection);
                highParam = System.Math.Max(highParam, projection);
            }
        }
        bool needShift = delta.GetLength() > 1e-5;
        bool needResize = System.Math.Abs(lowParam) > PointEpsilon || System.Math.Abs(highParam - originalLength) > PointEpsilon;
        if (!needShift && !needResize)
        {
            return;
        }
        // Uses two short-curve tolerances here rather than the eight used for branch legs. The
        // floor is the same 0.02 / 0.3048.
        double minimumLength = System.Math.Max(doc.Application.ShortCurveTolerance * 2, 0.02 / 0.3048);
        if (highParam - lowParam < minimumLength)
        {
            return;
        }
        bool pinned = main.Pinned;
        if (pinned)
        {
            // Закрепление снимается на время сдвига и возвращается обратно.
            main.Pinned = false;
        }
        try
        {
            if (needShift)
            {
                ElementTransformUtils.MoveElement(doc, main.Id, delta);
            }
            if (needResize)
            {
                // Regenerates after the move so the location curve is current before it is
                // replaced with the stretched line.
                doc.Regenerate();
                XYZ newStart = moved + unit * lowParam;
                XYZ newEnd = moved + unit * highParam;
                if (newStart.DistanceTo(newEnd) <= doc.Application.ShortCurveTolerance)
                {
                    throw new InvalidOperationException("После выравнивания магистраль короче допуска Revit");
                }
                ((LocationCurve)main.Location).Curve = Line.CreateBound(newStart, newEnd);
            }
        }
        finally
        {
            if (pinned && main.IsValidObject)
            {
                main.Pinned = true;
            }
        }
        doc.Regenerate();
    }

    /// <summary>
    /// Connects one job. It finds the nearest piece of the main and may trim or extend a free main
    /// so a tip lands on the connector's ray. It then chooses an end or mid-span target, routes
    /// orthogonal legs with several fallbacks, and creates segments, with an equipment-sized stub
    /// when sizes differ. Finally it joins equipment, segments and main, and removes created curves
    /// that came out too short. Returns the id of a split-off main piece, or null.
    /// </summary>
    private static ElementId ConnectJob(Document doc, Job job, IList<ElementId> parts, double minLength)
    {
        FamilyInstance equipment = job.Equipment;
        bool pinned = equipment.Pinned;
        if (pinned)
        {
            equipment.Pinned = false;
        }
        try
        {
            // The connector is looked up again by id because earlier jobs in this run may have
            // connected it.
            Connector ownConnector = FindConnector(equipment, job.ConnectorId);
            if (ownConnector == null || ownConnector.IsConnected)
            {
                throw new InvalidOperationException("Коннектор уже подключён");
            }
            // Among the main and any pieces split from it by earlier jobs, the one nearest the
            // connector is used.
            if (!TryFindPart(doc, parts, ownConnector.Origin, out MEPCurve main, out XYZ onCurve))
            {
                throw new InvalidOperationException("Магистраль не найдена");
            }
            if (!TryGetLine(main, out Line line))
            {
                throw new InvalidOperationException("Магистраль не является прямым участком");
            }
            XYZ mainAxis = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            // If the live connector has no direction, the direction captured when jobs were built
            // is used.
            if (!TryConnectorDirection(ownConnector, out XYZ ownDirection) &&
                !TryConnectorDirection(FindConnector(equipment, job.ConnectorId), out ownDirection))
            {
                ownDirection = job.Direction;
            }
            if (ownDirection == null || ownDirection.GetLength() < 1e-9)
            {
                throw new InvalidOperationException("У коннектора нет направления");
            }
            // Snapping to a world axis when within about 11.5 degrees lets the route legs come out
            // exactly orthogonal.
            ownDirection = SnapPrincipal(ownDirection);
            mainAxis = SnapPrincipal(mainAxis);
            XYZ parallelTip = null;
            // Trimming or extending the main changes its line, so the element and its axis are
            // read again after Regenerate.
            if (TryEnsureParallelTip(doc, main, ownConnector.Origin, ownDirection, minLength, out parallelTip))
            {
                doc.Regenerate();
                main = doc.GetElement(main.Id) as MEPCurve ?? main;
                if (!TryGetLine(main, out line))
                {
                    throw new InvalidOperationException("Магистраль не является прямым участком");
                }
                mainAxis = SnapPrincipal((line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize());
            }
            ChooseJoinTarget(main, ownConnector.Origin, ownDirection, mainAxis, minLength,
                out XYZ target, out bool joinAtEnd);
            // The tip made by TryEnsureParallelTip is preferred when its end is still free and
            // either an end join was already chosen or the tip lies within max(8 × minLength, 0.5)
            // of the target.
            if (parallelTip != null && !EndConnected(main, parallelTip))
            {
                double reach = System.Math.Max(minLength * 8, 0.5);
                if (joinAtEnd || parallelTip.DistanceTo(target) <= reach)
                {
                    target = parallelTip;
                    joinAtEnd = true;
                }
            }
            if (joinAtEnd)
            {
                // Snapping to the actual end connector's origin makes the route finish exactly on
                // the connector it will join.
                Connector nearestEnd = NearestConnector(main, target);
                if (nearestEnd != null)
                {
                    target = nearestEnd.Origin;
                }
            }
            // Closer than one minimum leg, no segment can be drawn, so the equipment connector is
            // joined straight to the main's nearest end.
            if (ownConnector.Origin.DistanceTo(target) <= minLength)
            {
                JoinAtPoint(doc, ownConnector, main, target, job.PhaseId, minLength);
                return null;
            }
            // Fallback order: the chosen target and join style, then a free end of the main (one
            // facing the connector first) as an end join, then the original target as a side join,
            // then the original choice with relaxed angle checks. BuildRoute itself also tries the
            // opposite leg order at each step.
            List<XYZ> route = BuildRoute(ownConnector.Origin, ownDirection, target,
                mainAxis, minLength, joinAtEnd, relaxValidation: false);
            if (route == null)
            {
                XYZ newTarget = target;
                if (TryFacingFreeEnd(main, ownConnector.Origin, ownDirection, out XYZ freeEnd) ||
                    TryNearestFreeEnd(main, ownConnector.Origin, out freeEnd))
                {
                    newTarget = NearestConnector(main, freeEnd)?.Origin ?? freeEnd;
                }
                route = BuildRoute(ownConnector.Origin, ownDirection, newTarget,
                    mainAxis, minLength, true, relaxValidation: false);
                if (route != null)
                {
                    target = newTarget;
                    joinAtEnd = true;
                }
            }
            if (route == null)
            {
                route = BuildRoute(ownConnector.Origin, ownDirection, target,
                    mainAxis, minLength, false, relaxValidation: false);
            }
            if (route == null)
            {
                route = BuildRoute(ownConnector.Origin, ownDirection, target,
                    mainAxis, minLength, joinAtEnd, relaxValidation: true);
            }
            if (route == null)
            {
                throw new InvalidOperationException("Не удалось построить ортогональную ветку");
            }
            // If the last leg already points at the target, it is stretched or shortened so it
            // ends exactly on the target.
            SnapRouteEndIfCollinear(route, target);
            ElementId systemTypeId = SystemTypeId(main);
            if (systemTypeId == ElementId.InvalidElementId)
            {
                throw new InvalidOperationException("У магистрали не задан тип системы");
            }
            ElementId levelId = ResolveLevel(doc, job.LevelId, main, ownConnector.Origin);
            ElementId typeId = main.GetTypeId();
            // The main's end connector nearest the target supplies the main-side size. A
            // transition is needed when the equipment connector's size differs from it by 1 mm or
            // more in radius, width or height.
            Connector sizeSource = SizeConnector(main, target);
            bool transitionNeeded = sizeSource != null && !SizesClose(ownConnector, sizeSource);
            List<MEPCurve> segments = new List<MEPCurve>();
            List<XYZ> junctions = new List<XYZ>();
            List<ElementId> createdParts = new List<ElementId>();
            bool transitionPlaced = false;
            // Legs no longer than two short-curve tolerances are skipped. A junction point is
            // recorded at the end of each created segment so the segments can be joined pairwise
            // afterwards.
            for (int pointIndex = 0; pointIndex < route.Count - 1; pointIndex++)
            {
                XYZ start = route[pointIndex];
                XYZ end = route[pointIndex + 1];
                double length = start.DistanceTo(end);
                if (length <= doc.Application.ShortCurveTolerance * 2)
                {
                    continue;
                }
                // Only the first usable leg carries the size change. It is split into an
                // equipment-sized stub of min(length - minLength, max(minLength, 1/12)) and a
                // main-sized remainder. Example: length 1.0 with minLength 0.0656 gives a stub of
                // 0.0833.
                if (!transitionPlaced && transitionNeeded)
                {
                    XYZ dir = (end - start).Normalize();
                    double stub = System.Math.Min(length - minLength, System.Math.Max(minLength, 1.0 / 12.0));
                    MEPCurve first;
                    // When the leg cannot hold a stub plus a minimum remainder, the whole leg
                    // takes the equipment size and the size change happens at the next joint.
                    if (stub < minLength || length < minLength * 2)
                    {
                        first = CreateSegment(doc, main, typeId, systemTypeId, levelId, start, end);
                        ApplySize(first, ownConnector);
                        ApplyPhase(first, job.PhaseId);
                        ApplyWorkset(doc, first);
                        segments.Add(first);
                        junctions.Add(end);
                        createdParts.Add(first.Id);
                        transitionPlaced = true;
                    }
                    else
                    {
                        XYZ bend = start + dir * stub;
                        first = CreateSegment(doc, main, typeId, systemTypeId, levelId, start, bend);
                        ApplySize(first, ownConnector);
                        ApplyPhase(first, job.PhaseId);
                        ApplyWorkset(doc, first);
                        segments.Add(first);
                        junctions.Add(bend);
                        createdParts.Add(first.Id);
                        MEPCurve second = CreateSegment(doc, main, typeId, systemTypeId, levelId, bend, end);
                        ApplySizeFromMain(second, main);
                        ApplyPhase(second, job.PhaseId);
                        ApplyWorkset(doc, second);
                        segments.Add(second);
                        junctions.Add(end);
                        createdParts.Add(second.Id);
                        transitionPlaced = true;
                    }
                    continue;
                }
                // Once the transition is placed, later segments copy the main's size.
                MEPCurve next = CreateSegment(doc, main, typeId, systemTypeId, levelId, start, end);
                if (!transitionPlaced && transitionNeeded)
                {
                    ApplySize(next, ownConnector);
                }
                else
                {
                    ApplySizeFromMain(next, main);
                }
                ApplyPhase(next, job.PhaseId);
                ApplyWorkset(doc, next);
                segments.Add(next);
                junctions.Add(end);
                createdParts.Add(next.Id);
            }
            // Every leg was at or below the short-curve limit, so nothing was created to connect.
            if (segments.Count == 0)
            {
                throw new InvalidOperationException("Ветка короче минимальной длины Revit");
            }
            doc.Regenerate();
            // The connector and segment ends are read again after Regenerate, and the equipment
            // join is retried once after a second Regenerate before the job fails.
            ownConnector = FindConnector(equipment, job.ConnectorId);
            Connector firstEnd = NearestFreeEnd(segments[0], route[0]);
            if (!TryJoinEquipment(doc, ownConnector, firstEnd, job.PhaseId))
            {
                doc.Regenerate();
                ownConnector = FindConnector(equipment, job.ConnectorId);
                firstEnd = NearestFreeEnd(segments[0], route[0]);
                if (!TryJoinEquipment(doc, ownConnector, firstEnd, job.PhaseId))
                {
                    throw new InvalidOperationException("Не удалось подключить ветку к оборудованию");
                }
            }
            // Joins consecutive segments at each recorded junction. The nearest free end of each
            // segment is used, so a segment's already-joined end is not picked again.
            for (int index = 0; index < segments.Count - 1; index++)
            {
                doc.Regenerate();
                Connector firstNeck = NearestFreeEnd(segments[index], junctions[index]);
                Connector secondNeck = NearestFreeEnd(segments[index + 1], junctions[index]);
                if (!TryJoinAlongRun(doc, firstNeck, secondNeck, job.PhaseId))
                {
                    throw new InvalidOperationException("Не удалось соединить участки ветки");
                }
            }
            doc.Regenerate();
            MEPCurve lastSegment = segments[segments.Count - 1];
            // The main-side size sample falls back to the equipment connector when the main has no
            // End connector. forceEnd makes JoinToMain use a main end whenever an end join was
            // chosen.
            ElementId mainJoinId = JoinToMain(doc, lastSegment, main, target, sizeSource ?? ownConnector, typeId,
                systemTypeId, levelId, job.PhaseId, minLength, preferTakeoff: !joinAtEnd, forceEnd: joinAtEnd,
                created: createdParts);
            if (mainJoinId != null && mainJoinId != ElementId.InvalidElementId)
            {
                createdParts.Add(mainJoinId);
            }
            doc.Regenerate();
            // Segments that fittings shortened to about the short-curve tolerance are deleted.
            // Fittings are not MEPCurves and are never removed here.
            PurgeShortCurves(doc, createdParts);
            return mainJoinId;
        }
        finally
        {
            // The pin is restored even when connection throws, provided the equipment still
            // exists.
            if (pinned && equipment.IsValidObject)
            {
                equipment.Pinned = true;
            }
        }
    }

    /// <summary>
    /// Deletes the listed MEPCurves whose location curve is no longer than 1.05 × the short-curve
    /// tolerance. Ids that are invalid, no longer exist, are not curves or have no location curve
    /// are ignored.
    /// </summary>
    private static void PurgeShortCurves(Document doc, IList<ElementId> candidates)
    {
        if (doc == null || candidates == null || candidates.Count == 0)
        {
            return;
        }
        double tolerance = doc.Application.ShortCurveTolerance * 1.05;
        List<ElementId> stale = new List<ElementId>();
        foreach (ElementId id in candidates)
        {
            if (id == null || id == ElementId.InvalidElementId)
            {
                continue;
            }
            MEPCurve curve = doc.GetElement(id) as MEPCurve;
            if (curve == null || !curve.IsValidObject)
            {
                continue;
            }
            Curve line = (curve.Location as LocationCurve)?.Curve;
            if (line == null || line.Length > tolerance)
            {
                continue;
            }
            stale.Add(id);
        }
        if (stale.Count > 0)
        {
            doc.Delete(stale);
        }
    }

    /// <summary>
    /// Used when the equipment connector is within one minimum leg of the target. The main's
    /// connector nearest the target must lie within 3 × minLength of the equipment connector and be
    /// free, or the job fails.
    /// </summary>
    private static void JoinAtPoint(Document doc, Connector source, MEPCurve part, XYZ target,
        ElementId phaseId, double minLength)
    {
        Connector partEnd = NearestConnector(part, target);
        if (partEnd.Origin.DistanceTo(source.Origin) > minLength * 3)
        {
            throw new InvalidOperationException("Коннектор слишком близко к оси магистрали");
        }
        if (partEnd.IsConnected)
        {
            throw new InvalidOperationException("Торец магистрали занят");
        }
        JoinPair(doc, source, partEnd, phaseId);
    }

    /// <summary>
    /// Decides how the branch meets the main. With forceEnd, or when a free end lies within max(8 ×
    /// minLength, 0.5) of the target, it joins at that end: a tee with a collinear or continuing
    /// neighbour if possible, otherwise an elbow. Otherwise it tries a takeoff, a nearby free end,
    /// a tee splitting the main well inside its length, then any free end. Returns the split-off
    /// piece's id only in the split case.
    /// </summary>
    private static ElementId JoinToMain(Document doc, MEPCurve branch, MEPCurve part, XYZ target,
        Connector sizeSample, ElementId typeId, ElementId systemTypeId, ElementId levelId,
        ElementId phaseId, double minLength, bool preferTakeoff, bool forceEnd, List<ElementId> created)
    {
        if (!TryGetLine(part, out Line line))
        {
            throw new InvalidOperationException("Магистраль не является прямым участком");
        }
        XYZ start = line.GetEndPoint(0);
        XYZ end = line.GetEndPoint(1);
        double tolerance = System.Math.Max(minLength * 8, 0.5);
        bool nearStart = target.DistanceTo(start) <= tolerance && !EndConnected(part, start);
        bool nearEnd = target.DistanceTo(end) <= tolerance && !EndConnected(part, end);
        if (forceEnd || nearStart || nearEnd)
        {
            // A forced end is the one nearest the target, free or not, and the next check rejects
            // it if occupied. Otherwise the near free end is used, the start winning when both are
            // near and equally close.
            XYZ endPoint = forceEnd
                ? (target.DistanceTo(start) <= target.DistanceTo(end) ? start : end)
                : (nearStart && (!nearEnd || target.DistanceTo(start) <= target.DistanceTo(end)) ? start : end);
            if (EndConnected(part, endPoint))
            {
                throw new InvalidOperationException("Точка врезки совпадает с занятым торцом");
            }
            if (TryTeeAtTip(doc, branch, part, endPoint, sizeSample, typeId, systemTypeId,
                    levelId, phaseId, minLength, created))
            {
                return null;
            }
            JoinAtFreeEnd(doc, branch, part, endPoint, sizeSample, typeId, systemTypeId,
                levelId, phaseId, minLength, created);
            return null;
        }
        if (TryTakeoff(doc, branch, part, target, sizeSample, typeId, systemTypeId,
                levelId, phaseId, minLength, created))
        {
            return null;
        }
        if (TryNearestFreeEnd(part, target, out XYZ freeEnd) && freeEnd.DistanceTo(target) <= tolerance)
        {
            if (TryTeeAtTip(doc, branch, part, freeEnd, sizeSample, typeId, systemTypeId,
                    levelId, phaseId, minLength, created))
            {
                return null;
            }
            JoinAtFreeEnd(doc, branch, part, freeEnd, sizeSample, typeId, systemTypeId,
                levelId, phaseId, minLength, created);
            return null;
        }
        double startDistance = target.DistanceTo(start);
        double endDistance = target.DistanceTo(end);
        // A split is tried only when the target lies farther than max(2 × minLength, 4 ×
        // tolerance) from both ends, so neither piece would be shorter than that.
        double midTolerance = System.Math.Max(minLength * 2, doc.Application.ShortCurveTolerance * 4);
        if (startDistance > midTolerance && endDistance > midTolerance
            && TryTeeJoin(doc, branch, part, line, target, phaseId, minLength, created, out ElementId above))
        {
            return above;
        }
        if (TryNearestFreeEnd(part, target, out freeEnd))
        {
            if (TryTeeAtTip(doc, branch, part, freeEnd, sizeSample, typeId, systemTypeId,
                    levelId, phaseId, minLength, created))
            {
                return null;
            }
            JoinAtFreeEnd(doc, branch, part, freeEnd, sizeSample, typeId, systemTypeId,
                levelId, phaseId, minLength, created);
            return null;
        }
        throw new InvalidOperationException("Не удалось врезаться отводом, тройником или в свободный торец");
    }

    /// <summary>
    /// At a main's free tip, a tee is preferred over an elbow: first with a free neighbour
    /// continuing the main's own line, then with one continuing the branch's line.
    /// </summary>
    private static bool TryTeeAtTip(Document doc, MEPCurve branch, MEPCurve part, XYZ tip,
        Connector sizeSample, ElementId typeId, ElementId systemTypeId, ElementId levelId,
        ElementId phaseId, double minLength, List<ElementId> created)
    {
        if (TryCollinearTeeJoin(doc, branch, part, tip, sizeSample, typeId, systemTypeId,
                levelId, phaseId, minLength, created))
        {
            return true;
        }
        return TryContinuationTeeJoin(doc, branch, part, tip, sizeSample, typeId, systemTypeId,
            levelId, phaseId, minLength, created);
    }

    /// <summary>
    /// Forms a tee at the main's free tip when another same-system curve continues the branch
    /// beyond the tip. Inside a SubTransaction the branch is extended to the tip if needed, the
    /// neighbour's end is moved onto the tip, and the branch is resized to the neighbour if sizes
    /// differ. The tee then takes the branch and neighbour as its run and the main as its side.
    /// Mains whose type prefers tap junctions are skipped, and any failure rolls back and returns
    /// false.
    /// </summary>
    private static bool TryContinuationTeeJoin(Document doc, MEPCurve branch, MEPCurve part, XYZ tip,
        Connector sizeSample, ElementId typeId, ElementId systemTypeId, ElementId levelId,
        ElementId phaseId, double minLength, List<ElementId> created)
    {
        try
        {
            if (JunctionOf(doc, part) == JunctionType.Tap)
            {
                return false;
            }
            if (!TryGetLine(branch, out Line branchLine))
            {
                return false;
            }
            Connector tipEnd = NearestFreeEnd(branch, tip) ?? NearestConnector(branch, tip);
            Connector mainConnector = NearestFreeEnd(part, tip) ?? NearestConnector(part, tip);
            if (tipEnd == null || tipEnd.IsConnected || mainConnector == null || mainConnector.IsConnected)
            {
                return false;
            }
            XYZ branchStart = branchLine.GetEndPoint(0);
            XYZ branchEnd = branchLine.GetEndPoint(1);
            // Orients the branch line so branchStart is its far end, making branchDir point from
            // the far end toward the tip.
            if (branchEnd.DistanceTo(tipEnd.Origin) < branchStart.DistanceTo(tipEnd.Origin))
            {
                XYZ swap = branchStart;
                branchStart = branchEnd;
                branchEnd = swap;
            }
            XYZ branchDir = (tipEnd.Origin - branchStart);
            if (branchDir.GetLength() < 1e-9)
            {
                return false;
            }
            branchDir = branchDir.Normalize();
            if (!TryFindContinuation(doc, branch, part, tipEnd.Origin, branchDir, minLength,
                    out MEPCurve neighbor, out Connector neighborEnd))
            {
                return false;
            }
            // Ids added to created from here on are removed again if the attempt rolls back.
            int baseline = created.Count;
            using (SubTransaction shift = new SubTransaction(doc))
            {
                shift.Start();
                try
                {
                    XYZ freeEnd = mainConnector.Origin;
                    double tolerance = System.Math.Max(doc.Application.ShortCurveTolerance * 2, minLength);
                    if (tipEnd.Origin.DistanceTo(freeEnd) > tolerance)
                    {
                        branch = BringTipTo(doc, branch, tipEnd, freeEnd, branchDir, sizeSample ?? SizeConnector(part, freeEnd) ?? tipEnd,
                            typeId, systemTypeId, levelId, phaseId, minLength, joinAtEnd: true, created: created);
                        doc.Regenerate();
                        tipEnd = NearestFreeEnd(branch, freeEnd) ?? NearestConnector(branch, freeEnd);
                    }
                    if (neighborEnd.Origin.DistanceTo(freeEnd) > doc.Application.ShortCurveTolerance)
                    {
                        SetFreeEndTo(neighbor, neighborEnd.Origin, freeEnd, minLength);
                    }
                    doc.Regenerate();
                    tipEnd = NearestFreeEnd(branch, freeEnd) ?? NearestConnector(branch, freeEnd);
                    neighborEnd = NearestFreeEnd(neighbor, freeEnd) ?? NearestConnector(neighbor, freeEnd);
                    mainConnector = NearestFreeEnd(part, freeEnd) ?? NearestConnector(part, freeEnd);
                    // All three connectors must still be free and within max(2 × tolerance,
                    // minLength) of the tip before the tee is built. Otherwise the moves are
                    // undone.
                    if (tipEnd == null || neighborEnd == null || mainConnector == null
                        || tipEnd.IsConnected || neighborEnd.IsConnected || mainConnector.IsConnected
                        || tipEnd.Origin.DistanceTo(freeEnd) > tolerance
                        || neighborEnd.Origin.DistanceTo(freeEnd) > tolerance)
                    {
                        RollBackAttempt(shift, created, baseline);
                        return false;
                    }
                    if (!SizesClose(tipEnd, neighborEnd))
                    {
                        ApplySize(branch, neighborEnd);
                    }
                    doc.Regenerate();
                    tipEnd = NearestFreeEnd(branch, freeEnd) ?? NearestConnector(branch, freeEnd);
                    neighborEnd = NearestFreeEnd(neighbor, freeEnd) ?? NearestConnector(neighbor, freeEnd);
                    mainConnector = NearestFreeEnd(part, freeEnd) ?? NearestConnector(part, freeEnd);
                    // NewTeeFitting takes the two run connectors first and the side connector
                    // last, so the branch and its continuation form the straight run.
                    FamilyInstance tee = doc.Create.NewTeeFitting(tipEnd, neighborEnd, mainConnector);
                    ApplyPhase(tee, phaseId);
                    ApplyWorkset(doc, tee);
                    shift.Commit();
                    return true;
                }
                catch (Exception)
                {
                    RollBackAttempt(shift, created, baseline);
                    return false;
                }
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Searches all pipes or ducts, matching the branch's class, other than the branch and main. A
    /// candidate must share the branch's system and run within about 5.7 degrees of away. Of its
    /// free End connectors, it takes the nearest within max(40 × minLength, 2.0) of the tip that is
    /// not more than perpendicular behind it nor farther than perpendicular off the line. Example:
    /// minLength 0.0656 gives perpendicular 0.16 and range 2.624.
    /// </summary>
    private static bool TryFindContinuation(Document doc, MEPCurve branch, MEPCurve main, XYZ tip, XYZ away,
        double minLength, out MEPCurve neighbor, out Connector neighborEnd)
    {
        neighbor = null;
        neighborEnd = null;
        double aimRange = System.Math.Max(minLength * 40, 2.0);
        double perpendicular = System.Math.Max(minLength * 2, 0.16);
        Type type = branch is Pipe ? typeof(Pipe) : typeof(Duct);
        MEPSystemClassification targetClass = ClassificationOf(branch);
        double best = double.MaxValue;
        foreach (Element element in new FilteredElementCollector(doc).OfClass(type))
        {
            if (element is not MEPCurve other || other.Id == branch.Id || other.Id == main.Id)
            {
                continue;
            }
            if (!SameSystem(targetClass, other) ||
                !TryGetLine(other, out Line otherLine))
            {
                continue;
            }
            XYZ otherAxis = (otherLine.GetEndPoint(1) - otherLine.GetEndPoint(0)).Normalize();
            if (System.Math.Abs(away.DotProduct(otherAxis)) < DirectionAlign)
            {
                continue;
            }
            foreach (Connector connector in other.ConnectorManager.Connectors)
            {
                if (connector.ConnectorType != ConnectorType.End || connector.IsConnected)
                {
                    continue;
                }
                XYZ offset = connector.Origin - tip;
                double behind = offset.DotProduct(away);
                double outer = (offset - away * behind).GetLength();
                if (behind < -perpendicular || outer > perpendicular)
                {
                    continue;
                }
                double gap = offset.GetLength();
                if (gap > aimRange || gap >= best)
                {
                    continue;
                }
                best = gap;
                neighbor = other;
                neighborEnd = connector;
            }
        }
        return neighbor != null && neighborEnd != null;
    }

    /// <summary>
    /// Tee at the main's tip with a collinear free neighbour: both free ends are moved to their
    /// midpoint, and the branch is brought in from the side. End moves and extensions happen in a
    /// SubTransaction, so a failed attempt leaves no trace.
    /// </summary>
    private static bool TryCollinearTeeJoin(Document doc, MEPCurve branch, MEPCurve part, XYZ tip,
        Connector sizeSample, ElementId typeId, ElementId systemTypeId, ElementId levelId,
        ElementId phaseId, double minLength, List<ElementId> created)
    {
        int baseline = created.Count;
        using var shift = new SubTransaction(doc);
        try
        {
            // Tap-preferring main types are left to the takeoff path instead of a tee.
            if (JunctionOf(doc, part) == JunctionType.Tap)
            {
                return false;
            }
            MEPCurve neighbor;
            Connector neighborEnd;
            if (!TryFindCollinearFreeNeighbor(doc, part, tip, minLength, out neighbor, out neighborEnd))
            {
                return false;
            }
            Connector mainEnd = NearestFreeEnd(part, tip) ?? NearestConnector(part, tip);
            if (mainEnd == null || mainEnd.IsConnected || neighborEnd == null || neighborEnd.IsConnected)
            {
                return false;
            }
            // The tee sits halfway between the main's free end and the neighbour's end, so each
            // curve moves by half the gap.
            XYZ common = (mainEnd.Origin + neighborEnd.Origin) * 0.5;
            if (!TryGetLine(part, out Line partLine))
            {
                return false;
            }
            XYZ partAxis = (partLine.GetEndPoint(1) - partLine.GetEndPoint(0)).Normalize();
            // The SubTransaction starts only after the read-only checks. Every return after this
            // point without Commit is undone by the finally block.
            shift.Start();
            if (mainEnd.Origin.DistanceTo(common) > doc.Application.ShortCurveTolerance)
            {
                SetFreeEndTo(part, mainEnd.Origin, common, minLength);
            }
            if (neighborEnd.Origin.DistanceTo(common) > doc.Application.ShortCurveTolerance)
            {
                SetFreeEndTo(neighbor, neighborEnd.Origin, common, minLength);
            }
            doc.Regenerate();
            // Ends are read again after Regenerate because SetFreeEndTo may decline a move, and
            // the checks below must see where the ends really are.
            mainEnd = NearestFreeEnd(part, common) ?? NearestConnector(part, common);
            neighborEnd = NearestFreeEnd(neighbor, common) ?? NearestConnector(neighbor, common);
            if (mainEnd == null || neighborEnd == null || mainEnd.IsConnected || neighborEnd.IsConnected)
            {
                return false;
            }
            Connector tipEnd = NearestFreeEnd(branch, common) ?? NearestConnector(branch, common);
            if (tipEnd == null)
            {
                return false;
            }
            double tolerance = System.Math.Max(doc.Application.ShortCurveTolerance * 2, minLength);
            if (tipEnd.Origin.DistanceTo(common) > tolerance)
            {
                // The branch tip is brought to the tee point with its last leg along the main's
                // axis side rule (joinAtEnd false), so it arrives across the run.
                branch = BringTipTo(doc, branch, tipEnd, common, partAxis,
                    sizeSample ?? SizeConnector(part, common) ?? tipEnd,
                    typeId, systemTypeId, levelId, phaseId, minLength,
                    joinAtEnd: false, created: created);
                doc.Regenerate();
                tipEnd = NearestFreeEnd(branch, common) ?? NearestConnector(branch, common);
                mainEnd = NearestFreeEnd(part, common) ?? NearestConnector(part, common);
                neighborEnd = NearestFreeEnd(neighbor, common) ?? NearestConnector(neighbor, common);
            }
            if (tipEnd == null || mainEnd == null || neighborEnd == null)
            {
                return false;
            }
            if (mainEnd.IsConnected || neighborEnd.IsConnected)
            {
                return false;
            }
            // The main and neighbour ends form the straight run and the branch is the side outlet.
            FamilyInstance teeJunction = doc.Create.NewTeeFitting(mainEnd, neighborEnd, tipEnd);
            ApplyPhase(teeJunction, phaseId);
            ApplyWorkset(doc, teeJunction);
            shift.Commit();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // Reached on an early return, an exception or success. Only an uncommitted
            // SubTransaction is rolled back, together with the ids it added.
            if (shift.GetStatus() == TransactionStatus.Started)
            {
                RollBackAttempt(shift, created, baseline);
            }
        }
    }

    /// <summary>
    /// Looks for a same-class, same-system straight curve parallel to the main (within about 5.7
    /// degrees) whose start lies within max(minLength, 0.05) of the main's axis line. It returns
    /// the free End connector nearest the tip that sits on that line, ahead of or behind it by at
    /// least twice its sideways offset, and within max(40 × minLength, 2.0).
    /// </summary>
    private static bool TryFindCollinearFreeNeighbor(Document doc, MEPCurve part, XYZ tip, double minLength,
        out MEPCurve neighbor, out Connector neighborEnd)
    {
        neighbor = null;
        neighborEnd = null;
        if (!TryGetLine(part, out Line partLine))
        {
            return false;
        }
        XYZ origin = partLine.GetEndPoint(0);
        XYZ axis = (partLine.GetEndPoint(1) - origin).Normalize();
        double range = System.Math.Max(minLength * 40, 2.0);
        double cluster = System.Math.Max(minLength, 0.05);
        Type type = part is Pipe ? typeof(Pipe) : typeof(Duct);
        MEPSystemClassification targetClass = ClassificationOf(part);
        double best = double.MaxValue;
        foreach (Element element in new FilteredElementCollector(doc).OfClass(type))
        {
            if (element is not MEPCurve other || other.Id == part.Id)
            {
                continue;
            }
            if (!SameSystem(targetClass, other))
            {
                continue;
            }
            if (!TryGetLine(other, out Line otherLine))
            {
                continue;
            }
            XYZ otherStart = otherLine.GetEndPoint(0);
            XYZ otherAxis = (otherLine.GetEndPoint(1) - otherStart).Normalize();
            if (System.Math.Abs(axis.DotProduct(otherAxis)) < DirectionAlign)
            {
                continue;
            }
            // Both vectors lead into a cross product with a unit axis, so its length is the
            // perpendicular distance of the other curve's start from the main's line.
            double sideGap = (otherStart - origin).CrossProduct(axis).GetLength();
            if (sideGap > cluster)
            {
                continue;
            }
            foreach (Connector connector in other.ConnectorManager.Connectors)
            {
                if (connector.ConnectorType != ConnectorType.End || connector.IsConnected)
                {
                    continue;
                }
                XYZ offset = connector.Origin - tip;
                double along = offset.DotProduct(axis);
                double side = (offset - axis * along).GetLength();
                if (side > cluster || System.Math.Abs(along) < side * 2)
                {
                    continue;
                }
                double gap = offset.GetLength();
                if (gap > range || gap >= best)
                {
                    continue;
                }
                best = gap;
                neighbor = other;
                neighborEnd = connector;
            }
        }
        return neighbor != null && neighborEnd != null;
    }

    /// <summary>
    /// Moves the end of a straight curve nearest currentEnd to newEnd and keeps the other end
    /// fixed. It returns silently without change if the new length would be at or under the
    /// short-curve tolerance, under minLength, or if the curve would flip direction. Callers
    /// therefore read the connectors again afterwards and check where the end actually is.
    /// </summary>
    private static void SetFreeEndTo(MEPCurve curve, XYZ currentEnd, XYZ newEnd, double minLength)
    {
        if (!TryGetLine(curve, out Line line))
        {
            return;
        }
        XYZ start = line.GetEndPoint(0);
        XYZ end = line.GetEndPoint(1);
        bool takeStart = start.DistanceTo(currentEnd) <= end.DistanceTo(currentEnd);
        XYZ pinned = takeStart ? end : start;
        if (pinned.DistanceTo(newEnd) <= curve.Document.Application.ShortCurveTolerance)
        {
            return;
        }
        if (pinned.DistanceTo(newEnd) < minLength)
        {
            return;
        }
        XYZ newStart = takeStart ? newEnd : pinned;
        XYZ newEndPoint = takeStart ? pinned : newEnd;
        XYZ axis = end - start;
        if ((newEndPoint - newStart).DotProduct(axis) <= 0)
        {
            return;
        }
        bool pinnedElement = curve.Pinned;
        if (pinnedElement)
        {
            curve.Pinned = false;
        }
        try
        {
            ((LocationCurve)curve.Location).Curve = Line.CreateBound(newStart, newEndPoint);
        }
        finally
        {
            if (pinnedElement && curve.IsValidObject)
            {
                curve.Pinned = true;
            }
        }
    }

    /// <summary>
    /// Splits the main at the projection of the target, clamped to at least gap from each end, and
    /// places a tee. Mains too short to leave gap on both sides plus minLength are rejected. For
    /// example, with gap 0.13 ft and minLength 0.066 ft the main must be longer than 0.33 ft. The
    /// new piece's id is returned through otherId. The split and the tee happen in a SubTransaction,
    /// so a failed attempt leaves the main whole and otherId null.
    /// </summary>
    private static bool TryTeeJoin(Document doc, MEPCurve branch, MEPCurve part, Line line, XYZ target,
        ElementId phaseId, double minLength, List<ElementId> created, out ElementId otherId)
    {
        otherId = null;
        int baseline = created.Count;
        using var shift = new SubTransaction(doc);
        try
        {
            if (JunctionOf(doc, part) == JunctionType.Tap)
            {
                return false;
            }
            XYZ a = line.GetEndPoint(0);
            XYZ b = line.GetEndPoint(1);
            XYZ axis = (b - a).Normalize();
            double length = a.DistanceTo(b);
            // Each piece left by the split must be at least max(2 × minLength, 4 × tolerance)
            // long.
            double gap = System.Math.Max(minLength * 2, doc.Application.ShortCurveTolerance * 4);
            if (length <= gap * 2 + minLength)
            {
                return false;
            }
            IntersectionResult projection = line.Project(target);
            if (projection == null)
            {
                return false;
            }
            double along = (projection.XYZPoint - a).DotProduct(axis);
            // Clamps the cut into [gap, length - gap]. Example: length 2, gap 0.13 and a
            // projection at 0.05 give a cut at 0.13.
            along = System.Math.Max(gap, System.Math.Min(length - gap, along));
            XYZ cut = a + axis * along;
            shift.Start();
            // The split keeps the original element on one side and returns the id of the new
            // piece. That id becomes the value JoinToMain hands back to Run.
            otherId = part is Pipe
                ? PlumbingUtils.BreakCurve(doc, part.Id, cut)
                : MechanicalUtils.BreakCurve(doc, part.Id, cut);
            if (otherId == null || otherId == ElementId.InvalidElementId)
            {
                return false;
            }
            doc.Regenerate();
            if (doc.GetElement(otherId) is not MEPCurve otherPart)
            {
                return false;
            }
            // After the split, the connector of each piece nearest the cut is the pair of new
            // facing ends.
            Connector partEnd = NearestConnector(part, cut);
            Connector otherEnd = NearestConnector(otherPart, cut);
            Connector branchEnd = NearestFreeEnd(branch, cut) ?? NearestConnector(branch, cut);
            if (partEnd == null || otherEnd == null || branchEnd == null)
            {
                return false;
            }
            // A branch ending more than minLength from the cut is extended to it with legs sized
            // from the main's connector nearest the cut.
            if (branchEnd.Origin.DistanceTo(cut) > minLength)
            {
                ElementId levelId = ResolveLevel(doc, ElementId.InvalidElementId, part, cut);
                branch = BringTipTo(doc, branch, branchEnd, cut, axis, SizeConnector(part, cut) ?? branchEnd,
                    part.GetTypeId(), SystemTypeId(part), levelId, phaseId, minLength,
                    joinAtEnd: false, created: created);
                doc.Regenerate();
                branchEnd = NearestFreeEnd(branch, cut) ?? NearestConnector(branch, cut);
                partEnd = NearestConnector(part, cut);
                otherEnd = NearestConnector(otherPart, cut);
            }
            FamilyInstance tee = doc.Create.NewTeeFitting(partEnd, otherEnd, branchEnd);
            ApplyPhase(tee, phaseId);
            ApplyWorkset(doc, tee);
            shift.Commit();
            return true;
        }
        catch (Exception)
        {
            otherId = null;
            return false;
        }
        finally
        {
            if (shift.GetStatus() == TransactionStatus.Started)
            {
                RollBackAttempt(shift, created, baseline);
                otherId = null;
            }
        }
    }

    /// <summary>Rolls back an attempt's SubTransaction if it is still open and forgets the ids the attempt created.</summary>
    private static void RollBackAttempt(SubTransaction shift, List<ElementId> created, int baseline)
    {
        if (shift.GetStatus() == TransactionStatus.Started)
        {
            shift.RollBack();
        }
        // Ids added after the baseline belong to elements the rollback removed, so they must not
        // reach PurgeShortCurves or the parts list.
        if (created.Count > baseline)
        {
            created.RemoveRange(baseline, created.Count - baseline);
        }
    }

    /// <summary>
    /// Joins the branch to a free end of the main, usually with an elbow. It extends the branch to
    /// that end first when it ends farther than max(2 × tolerance, minLength) away, finishing along
    /// the main's axis. Throws when either end is missing or occupied or no join succeeds.
    /// </summary>
    private static void JoinAtFreeEnd(Document doc, MEPCurve branch, MEPCurve part, XYZ endPoint,
        Connector sizeSample, ElementId typeId, ElementId systemTypeId, ElementId levelId,
        ElementId phaseId, double minLength, List<ElementId> created)
    {
        if (!TryGetLine(part, out Line line))
        {
            throw new InvalidOperationException("Магистраль не является прямым участком");
        }
        XYZ mainAxis = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
        Connector partEnd = NearestConnector(part, endPoint);
        Connector branchEnd = NearestFreeEnd(branch, endPoint);
        if (partEnd == null || branchEnd == null)
        {
            throw new InvalidOperationException("Не найден торец для поворота");
        }
        if (partEnd.IsConnected)
        {
            throw new InvalidOperationException("Точка врезки совпадает с занятым торцом");
        }
        XYZ target = partEnd.Origin;
        double tolerance = System.Math.Max(doc.Application.ShortCurveTolerance * 2, minLength);
        if (branchEnd.Origin.DistanceTo(target) > tolerance)
        {
            branch = BringTipTo(doc, branch, branchEnd, target, mainAxis, sizeSample, typeId, systemTypeId,
                levelId, phaseId, minLength, joinAtEnd: true, created: created);
            doc.Regenerate();
            branchEnd = NearestFreeEnd(branch, target);
            partEnd = NearestConnector(part, target);
        }
        if (branchEnd == null || partEnd == null || partEnd.IsConnected)
        {
            throw new InvalidOperationException("Не найден торец для поворота");
        }
        if (!TryJoinPair(doc, branchEnd, partEnd, phaseId))
        {
            throw new InvalidOperationException("Не удалось создать отвод на торце");
        }
    }

    /// <summary>
    /// Chooses where the branch should meet the main. The connector ray's crossing on the main's
    /// axis is used when it is in front of the connector; otherwise the perpendicular projection,
    /// or the midpoint if that fails. A free end within max(20 × minLength, 1.0) of that point
    /// becomes an end target. A point beyond the main uses its nearest free end. Otherwise the
    /// point, clamped onto the main, becomes a side target. Example: a length-10 main crossed at
    /// 0.6 with a free start gives an end join at the start.
    /// </summary>
    private static void ChooseJoinTarget(MEPCurve part, XYZ origin, XYZ direction, XYZ axis, double minLength,
        out XYZ target, out bool joinAtEnd)
    {
        joinAtEnd = false;
        if (!TryGetLine(part, out Line line))
        {
            target = origin;
            return;
        }
        XYZ start = line.GetEndPoint(0);
        XYZ end = line.GetEndPoint(1);
        double length = start.DistanceTo(end);
        axis = axis.Normalize();
        direction = direction.Normalize();
        if (!TryAxisParameter(start, axis, origin, direction, out double lineParameter, out double sideParameter) ||
            sideParameter < -1e-4)
        {
            IntersectionResult projection = line.Project(origin);
            lineParameter = projection != null ? (projection.XYZPoint - start).DotProduct(axis) : length * 0.5;
        }
        double endReach = System.Math.Max(minLength * 20, 1.0);
        bool startFree = !EndConnected(part, start);
        bool endFree = !EndConnected(part, end);
        double toStart = System.Math.Abs(lineParameter);
        double toEnd = System.Math.Abs(lineParameter - length);
        // The start wins only when it is at least as close as the end. The end is checked next
        // without that comparison, since the start has already been ruled out.
        if (startFree && toStart <= endReach && toStart <= toEnd)
        {
            target = start;
            joinAtEnd = true;
            return;
        }
        if (endFree && toEnd <= endReach)
        {
            target = end;
            joinAtEnd = true;
            return;
        }
        if (lineParameter < -PointEpsilon || lineParameter > length + PointEpsilon)
        {
            if (TryNearestFreeEnd(part, origin, out target))
            {
                joinAtEnd = true;
                return;
            }
        }
        target = start + axis * System.Math.Max(0, System.Math.Min(length, lineParameter));
        joinAtEnd = false;
    }

    /// <summary>
    /// Prefers free ends that are not more than 0.05 behind the connector along its direction,
    /// taking the nearer one if both qualify. Otherwise it falls back to the nearest free end.
    /// Returns false only when both ends are connected or the main is not straight.
    /// </summary>
    private static bool TryFacingFreeEnd(MEPCurve part, XYZ origin, XYZ direction, out XYZ endPoint)
    {
        endPoint = null;
        if (!TryGetLine(part, out Line line))
        {
            return false;
        }
        XYZ start = line.GetEndPoint(0);
        XYZ end = line.GetEndPoint(1);
        bool startFree = !EndConnected(part, start);
        bool endFree = !EndConnected(part, end);
        if (!startFree && !endFree)
        {
            return false;
        }
        double startAhead = (start - origin).DotProduct(direction);
        double endAhead = (end - origin).DotProduct(direction);
        bool startFacing = startFree && startAhead >= -0.05;
        bool endFacing = endFree && endAhead >= -0.05;
        if (startFacing && endFacing)
        {
            endPoint = origin.DistanceTo(start) <= origin.DistanceTo(end) ? start : end;
            return true;
        }
        if (startFacing)
        {
            endPoint = start;
            return true;
        }
        if (endFacing)
        {
            endPoint = end;
            return true;
        }
        if (startFree && (!endFree || origin.DistanceTo(start) <= origin.DistanceTo(end)))
        {
            endPoint = start;
            return true;
        }
        if (endFree)
        {
            endPoint = end;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Nearest free end of a straight main, the start winning ties. Returns false when both ends
    /// are connected.
    /// </summary>
    private static bool TryNearestFreeEnd(MEPCurve part, XYZ from, out XYZ endPoint)
    {
        endPoint = null;
        if (!TryGetLine(part, out Line line))
        {
            return false;
        }
        XYZ start = line.GetEndPoint(0);
        XYZ end = line.GetEndPoint(1);
        bool startFree = !EndConnected(part, start);
        bool endFree = !EndConnected(part, end);
        if (!startFree && !endFree)
        {
            return false;
        }
        if (startFree && (!endFree || from.DistanceTo(start) <= from.DistanceTo(end)))
        {
            endPoint = start;
            return true;
        }
        if (endFree)
        {
            endPoint = end;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Attaches the branch to the main's side with a takeoff fitting at the target's projection
    /// onto the main. The branch is first extended when its nearest connector is more than 3 ×
    /// minLength from that point. Any exception returns false so JoinToMain can try the next
    /// method.
    /// </summary>
    private static bool TryTakeoff(Document doc, MEPCurve branch, MEPCurve part, XYZ target,
        Connector sizeSample, ElementId typeId, ElementId systemTypeId, ElementId levelId,
        ElementId phaseId, double minLength, List<ElementId> created)
    {
        try
        {
            if (!TryGetLine(part, out Line line))
            {
                return false;
            }
            XYZ mainAxis = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
            IntersectionResult projection = line.Project(target);
            XYZ point = projection != null ? projection.XYZPoint : target;
            Connector branchEnd = NearestConnector(branch, point);
            if (branchEnd == null || branchEnd.IsConnected)
            {
                return false;
            }
            if (branchEnd.Origin.DistanceTo(point) > minLength * 3)
            {
                branch = BringTipTo(doc, branch, branchEnd, point, mainAxis, sizeSample, typeId, systemTypeId,
                    levelId, phaseId, minLength, joinAtEnd: false, created: created);
                doc.Regenerate();
                branchEnd = NearestConnector(branch, point);
                if (branchEnd == null || branchEnd.IsConnected)
                {
                    return false;
                }
            }
            FamilyInstance takeoff = doc.Create.NewTakeoffFitting(branchEnd, part);
            ApplyPhase(takeoff, phaseId);
            ApplyWorkset(doc, takeoff);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Extends a branch from branchEnd to goal with new orthogonal segments, each sized from
    /// sizeSample, joined to the previous one and added to created. It returns the last segment,
    /// whose free end is at goal, or the branch unchanged when already within 2 × minLength. If
    /// BuildRoute fails, a two-leg route is tried: straight ahead to the corner then to the goal,
    /// or a short stub then to the goal.
    /// </summary>
    private static MEPCurve BringTipTo(Document doc, MEPCurve branch, Connector branchEnd, XYZ goal, XYZ mainAxis,
        Connector sizeSample, ElementId typeId, ElementId systemTypeId, ElementId levelId, ElementId phaseId,
        double minLength, bool joinAtEnd, List<ElementId> created)
    {
        XYZ tip = branchEnd.Origin;
        if (tip.DistanceTo(goal) <= minLength * 2)
        {
            return branch;
        }
        if (!TryConnectorDirection(branchEnd, out XYZ direction))
        {
            XYZ toGoal = goal - tip;
            direction = toGoal.GetLength() > 1e-9 ? toGoal.Normalize() : mainAxis;
        }
        List<XYZ> route = BuildRoute(tip, direction, goal, mainAxis, minLength, joinAtEnd, relaxValidation: false);
        if (route == null)
        {
            double ahead = (goal - tip).DotProduct(direction);
            if (ahead > minLength)
            {
                // Example: tip (0,0,0) facing +X with goal (3,0,2) gives the corner (3,0,0), then
                // a vertical leg to the goal.
                XYZ corner = tip + direction * ahead;
                route = new List<XYZ> { tip, corner, goal };
            }
            else
            {
                XYZ stub = tip + direction * System.Math.Max(minLength * 2, 1.0 / 12.0);
                route = new List<XYZ> { tip, stub, goal };
            }
            if (!RouteIsValid(route, direction, mainAxis, minLength, joinAtEnd, false))
            {
                throw new InvalidOperationException("Не удалось дотянуть ветку до точки врезки");
            }
        }
        MEPCurve current = branch;
        for (int index = 0; index < route.Count - 1; index++)
        {
            // Legs no longer than minLength are skipped, so the next segment starts at the
            // previous point and still joins at the current end.
            if (route[index].DistanceTo(route[index + 1]) <= minLength)
            {
                continue;
            }
            MEPCurve next = CreateSegment(doc, branch, typeId, systemTypeId, levelId,
                route[index], route[index + 1]);
            ApplySize(next, sizeSample);
            ApplyPhase(next, phaseId);
            ApplyWorkset(doc, next);
            created?.Add(next.Id);
            doc.Regenerate();
            Connector firstEnd = NearestConnector(current, route[index]);
            Connector secondEnd = NearestConnector(next, route[index]);
            if (!TryJoinPair(doc, firstEnd, secondEnd, phaseId))
            {
                throw new InvalidOperationException("Не удалось соединить участки ветки");
            }
            current = next;
            doc.Regenerate();
        }
        return current;
    }

    /// <summary>
    /// Joins an equipment connector to the first branch segment. Matching sizes try a direct
    /// connection before a transition fitting. Different sizes try the transition first. Returns
    /// false when either connector is missing or already connected.
    /// </summary>
    private static bool TryJoinEquipment(Document doc, Connector equipment, Connector branch, ElementId phaseId)
    {
        if (equipment == null || branch == null)
        {
            return false;
        }
        try
        {
            if (equipment.IsConnected || branch.IsConnected)
            {
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
        bool sameSize = false;
        try
        {
            sameSize = SizesClose(equipment, branch);
        }
        catch (Exception)
        {
        }
        if (sameSize)
        {
            return TryDirectConnect(equipment, branch)
                || TryFitting(() => doc.Create.NewTransitionFitting(equipment, branch), phaseId);
        }
        return TryFitting(() => doc.Create.NewTransitionFitting(equipment, branch), phaseId)
            || TryDirectConnect(equipment, branch);
    }

    /// <summary>
    /// Joins two consecutive branch segments. Different sizes try a transition fitting before
    /// TryJoinPair's elbow, transition or direct attempts.
    /// </summary>
    private static bool TryJoinAlongRun(Document doc, Connector first, Connector second, ElementId phaseId)
    {
        if (first == null || second == null)
        {
            return false;
        }
        bool sameSize = false;
        try
        {
            if (first.IsConnected || second.IsConnected)
            {
                return false;
            }
            sameSize = SizesClose(first, second);
        }
        catch (Exception)
        {
            return false;
        }
        if (!sameSize)
        {
            return TryFitting(() => doc.Create.NewTransitionFitting(first, second), phaseId)
                || TryJoinPair(doc, first, second, phaseId);
        }
        return TryJoinPair(doc, first, second, phaseId);
    }

    /// <summary>
    /// Picks the join from the angle between the connectors' facing directions. A near-right angle
    /// (|dot| under 0.35, 69.5 to 110.5 degrees) tries an elbow first. Near-parallel (|dot| over
    /// 0.65, within about 49.5 degrees) or unknown tries a direct connection for equal sizes, then
    /// a transition, then a direct connection. Every case ends by trying elbow, transition and
    /// direct in that order.
    /// </summary>
    private static bool TryJoinPair(Document doc, Connector branch, Connector main, ElementId phaseId)
    {
        if (branch == null || main == null)
        {
            return false;
        }
        try
        {
            if (branch.IsConnected || main.IsConnected)
            {
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
        double? dot = null;
        if (TryConnectorDirection(branch, out XYZ branchDirection) && TryConnectorDirection(main, out XYZ mainDirection))
        {
            dot = branchDirection.DotProduct(mainDirection);
        }
        if (dot.HasValue && System.Math.Abs(dot.Value) < 0.35
            && TryFitting(() => doc.Create.NewElbowFitting(branch, main), phaseId))
        {
            return true;
        }
        if (!dot.HasValue || System.Math.Abs(dot.Value) > 0.65)
        {
            bool sameSize = false;
            try
            {
                sameSize = SizesClose(branch, main);
            }
            catch (Exception)
            {
            }
            if (sameSize && TryDirectConnect(branch, main))
            {
                return true;
            }
            if (TryFitting(() => doc.Create.NewTransitionFitting(branch, main), phaseId))
            {
                return true;
            }
            if (TryDirectConnect(branch, main))
            {
                return true;
            }
        }
        if (TryFitting(() => doc.Create.NewElbowFitting(branch, main), phaseId))
        {
            return true;
        }
        if (TryFitting(() => doc.Create.NewTransitionFitting(branch, main), phaseId))
        {
            return true;
        }
        return TryDirectConnect(branch, main);
    }

    /// <summary>
    /// Uses the Z axis of the connector's coordinate system as its facing direction. Returns false
    /// for a null connector, a missing or zero axis, or when reading it throws.
    /// </summary>
    private static bool TryConnectorDirection(Connector connector, out XYZ direction)
    {
        direction = null;
        if (connector == null)
        {
            return false;
        }
        try
        {
            XYZ basisZ = connector.CoordinateSystem?.BasisZ;
            if (basisZ == null || basisZ.GetLength() < 1e-9)
            {
                return false;
            }
            direction = basisZ.Normalize();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool TryDirectConnect(Connector branch, Connector main)
    {
        try
        {
            branch.ConnectTo(main);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs a fitting factory, and stamps the phase and active workset on its result. Returns false
    /// when it yields null or throws, leaving the caller free to try another fitting.
    /// </summary>
    private static bool TryFitting(Func<FamilyInstance> create, ElementId phaseId)
    {
        try
        {
            FamilyInstance fitting = create();
            if (fitting == null)
            {
                return false;
            }
            ApplyPhase(fitting, phaseId);
            ApplyWorkset(fitting.Document, fitting);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Throwing form of TryJoinPair, for callers where failure must abort the job.
    /// </summary>
    private static void JoinPair(Document doc, Connector branch, Connector main, ElementId phaseId)
    {
        if (!TryJoinPair(doc, branch, main, phaseId))
        {
            throw new InvalidOperationException("Не удалось соединить коннекторы");
        }
    }

    /// <summary>
    /// For a main with no connections, moves one free end to where the connector's ray crosses the
    /// main's axis, so the main ends exactly where the branch arrives. If both ends are free, it
    /// moves the one ahead of the connector (the nearer if both are ahead); if neither is ahead,
    /// the one nearer the crossing. Example: main (0,0,0)-(10,0,0) and connector at (-2,-3,0)
    /// facing +Y: the start moves to (-2,0,0). Returns true with the tip even when no edit was
    /// needed.
    /// </summary>
    private static bool TryEnsureParallelTip(Document doc, MEPCurve part, XYZ connectorOrigin, XYZ connectorDirection,
        double minLength, out XYZ tip)
    {
        tip = null;
        if (!TryGetLine(part, out Line line) || HasConnection(part))
        {
            return false;
        }
        XYZ start = line.GetEndPoint(0);
        XYZ end = line.GetEndPoint(1);
        XYZ axis = (end - start).Normalize();
        double length = start.DistanceTo(end);
        double tipParameter = (connectorOrigin - start).DotProduct(axis);
        if (TryAxisParameter(start, axis, connectorOrigin, connectorDirection, out double lineParameter, out double sideParameter)
            && sideParameter >= -1e-4)
        {
            tipParameter = lineParameter;
        }
        bool startFree = !EndConnected(part, start);
        bool endFree = !EndConnected(part, end);
        if (!startFree && !endFree)
        {
            return false;
        }
        bool moveStart;
        if (startFree && endFree)
        {
            double startAhead = (start - connectorOrigin).DotProduct(connectorDirection);
            double endAhead = (end - connectorOrigin).DotProduct(connectorDirection);
            if (startAhead >= -0.05 && endAhead >= -0.05)
            {
                moveStart = startAhead <= endAhead;
            }
            else if (startAhead >= -0.05)
            {
                moveStart = true;
            }
            else if (endAhead >= -0.05)
            {
                moveStart = false;
            }
            else
            {
                moveStart = System.Math.Abs(tipParameter) <= System.Math.Abs(tipParameter - length);
            }
        }
        else
        {
            moveStart = startFree;
        }
        double lowParam = 0;
        double highParam = length;
        if (moveStart)
        {
            lowParam = tipParameter;
        }
        else
        {
            highParam = tipParameter;
        }
        // Rejects moves that would leave the main shorter than minLength or reversed, as when the
        // crossing lies past the fixed end.
        if (highParam - lowParam < minLength)
        {
            return false;
        }
        XYZ newStart = start + axis * lowParam;
        XYZ newEnd = start + axis * highParam;
        if ((newEnd - newStart).DotProduct(end - start) <= 0)
        {
            return false;
        }
        tip = moveStart ? newStart : newEnd;
        if (newStart.DistanceTo(start) <= PointEpsilon && newEnd.DistanceTo(end) <= PointEpsilon)
        {
            return true;
        }
        bool pinned = part.Pinned;
        if (pinned)
        {
            part.Pinned = false;
        }
        try
        {
            ((LocationCurve)part.Location).Curve = Line.CreateBound(newStart, newEnd);
        }
        finally
        {
            if (pinned && part.IsValidObject)
            {
                part.Pinned = true;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the signed world axis when the unit vector's largest component reaches 0.98. Z is
    /// checked first and wins ties. Example: (0.1, 0.995, 0) normalizes to about (0.0995, 0.995, 0)
    /// and snaps to BasisY. A null or zero vector gives BasisZ.
    /// </summary>
    private static XYZ SnapPrincipal(XYZ vector)
    {
        if (vector == null || vector.GetLength() < 1e-12)
        {
            return XYZ.BasisZ;
        }
        XYZ unit = vector.Normalize();
        double x = System.Math.Abs(unit.X);
        double y = System.Math.Abs(unit.Y);
        double z = System.Math.Abs(unit.Z);
        if (z >= x && z >= y && z >= PrincipalSnap)
        {
            return unit.Z >= 0 ? XYZ.BasisZ : XYZ.BasisZ.Negate();
        }
        if (x >= y && x >= PrincipalSnap)
        {
            return unit.X >= 0 ? XYZ.BasisX : XYZ.BasisX.Negate();
        }
        if (y >= PrincipalSnap)
        {
            return unit.Y >= 0 ? XYZ.BasisY : XYZ.BasisY.Negate();
        }
        return unit;
    }

    /// <summary>
    /// Tries the orthogonal route in the requested leg order, then the opposite order, each with
    /// the same validation strictness. In relaxed mode it finally returns the preferred route
    /// unvalidated, provided it has at least two points.
    /// </summary>
    private static List<XYZ> BuildRoute(XYZ origin, XYZ direction, XYZ target, XYZ axis, double minLength,
        bool joinAtEnd, bool relaxValidation = false)
    {
        direction = SnapPrincipal(direction);
        axis = SnapPrincipal(axis);
        List<XYZ> preferred = BuildOrthoRoute(origin, direction, target, axis, minLength, joinAtEnd);
        if (preferred != null && RouteIsValid(preferred, direction, axis, minLength, joinAtEnd, relaxValidation))
        {
            return preferred;
        }
        List<XYZ> alternate = BuildOrthoRoute(origin, direction, target, axis, minLength, !joinAtEnd);
        if (alternate != null && RouteIsValid(alternate, direction, axis, minLength, !joinAtEnd, relaxValidation))
        {
            return alternate;
        }
        if (relaxValidation && preferred != null && preferred.Count >= 2)
        {
            return preferred;
        }
        return null;
    }

    /// <summary>
    /// Builds an orthogonal frame from the connector's direction (forward) and the main's axis.
    /// When the two are nearly parallel, the side axis comes from the lateral offset to the target.
    /// Legs are forward first (never shorter than minLength), then side and along for end joins, or
    /// along and side for side joins; other legs under minLength are dropped. Example: origin
    /// (0,0,0), forward +X, main along +Y, target (3,2,1), side join: (3,0,0), (3,2,0), (3,2,1).
    /// </summary>
    private static List<XYZ> BuildOrthoRoute(XYZ origin, XYZ direction, XYZ target, XYZ axis, double minLength,
        bool joinAtEnd)
    {
        XYZ forward = SnapPrincipal(direction);
        XYZ along = SnapPrincipal(axis);
        XYZ side;
        if (System.Math.Abs(forward.DotProduct(along)) > 0.85)
        {
            XYZ delta = target - origin;
            XYZ lateral = delta - forward * delta.DotProduct(forward);
            if (lateral.GetLength() < 1e-9)
            {
                lateral = System.Math.Abs(forward.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX;
            }
            side = SnapPrincipal(lateral);
            if (System.Math.Abs(side.DotProduct(forward)) > 0.1)
            {
                side = forward.CrossProduct(System.Math.Abs(forward.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX);
                if (side.GetLength() < 1e-9)
                {
                    side = XYZ.BasisY;
                }
                side = side.Normalize();
            }
            along = forward;
        }
        else
        {
            side = forward.CrossProduct(along);
            if (side.GetLength() < 1e-9)
            {
                return null;
            }
            side = SnapPrincipal(side);
            // Re-derives the along and side axes from forward so all three are mutually
            // perpendicular even when the main's axis was not exactly square to forward.
            along = SnapPrincipal(side.CrossProduct(forward));
            side = SnapPrincipal(forward.CrossProduct(along));
        }
        XYZ offset = target - origin;
        double forwardDistance = offset.DotProduct(forward);
        double alongDistance = offset.DotProduct(along);
        double sideDistance = offset.DotProduct(side);
        List<(XYZ Direction, double Distance)> legs = new List<(XYZ, double)>();
        if (System.Math.Abs(forwardDistance) >= minLength)
        {
            legs.Add((forward, forwardDistance));
        }
        else
        {
            legs.Add((forward, forwardDistance >= 0 ? minLength : -minLength));
        }
        // For an end join the last leg runs along the main's axis into its end. For a side join
        // the last leg crosses the main, suiting a tee or takeoff.
        if (joinAtEnd)
        {
            if (System.Math.Abs(sideDistance) >= minLength)
            {
                legs.Add((side, sideDistance));
            }
            if (System.Math.Abs(alongDistance) >= minLength)
            {
                legs.Add((along, alongDistance));
            }
        }
        else
        {
            if (System.Math.Abs(alongDistance) >= minLength)
            {
                legs.Add((along, alongDistance));
            }
            if (System.Math.Abs(sideDistance) >= minLength)
            {
                legs.Add((side, sideDistance));
            }
        }
        List<XYZ> points = new List<XYZ> { origin };
        XYZ current = origin;
        foreach ((XYZ legDirection, double legDistance) in legs)
        {
            current += legDirection * legDistance;
            points.Add(current);
        }
        return CleanRoute(points, minLength);
    }

    /// <summary>
    /// When the last leg points at the target within about 1.8 degrees (dot above 0.9995), moves
    /// the last point to the target's projection on that leg. Example: previous (3,0,0), end
    /// (3,2,0), target (3,2.04,0) gives the end (3,2.04,0).
    /// </summary>
    private static void SnapRouteEndIfCollinear(List<XYZ> route, XYZ target)
    {
        if (route == null || route.Count < 2 || target == null)
        {
            return;
        }
        XYZ previous = route[route.Count - 2];
        XYZ endPoint = route[route.Count - 1];
        XYZ toTarget = target - previous;
        if (toTarget.GetLength() < 1e-9)
        {
            return;
        }
        XYZ direction = endPoint - previous;
        if (direction.GetLength() < 1e-9)
        {
            return;
        }
        direction = direction.Normalize();
        if (System.Math.Abs(toTarget.Normalize().DotProduct(direction)) > 0.9995)
        {
            route[route.Count - 1] = previous + direction * toTarget.DotProduct(direction);
        }
    }

    /// <summary>
    /// Drops each point within PointEpsilon of the last kept one, so zero-length legs never reach
    /// validation or segment creation.
    /// </summary>
    private static List<XYZ> CleanRoute(IList<XYZ> points, double minLength)
    {
        List<XYZ> result = new List<XYZ>();
        if (points == null || points.Count == 0)
        {
            return result;
        }
        result.Add(points[0]);
        for (int index = 1; index < points.Count; index++)
        {
            if (result[result.Count - 1].DistanceTo(points[index]) <= PointEpsilon)
            {
                continue;
            }
            result.Add(points[index]);
        }
        return result;
    }

    /// <summary>
    /// A route is valid when the first leg is longer than half of minLength and follows the
    /// connector's direction within the alignment limit. Each later leg must also be longer than
    /// half of minLength and turn at a near right angle. The last leg must be either perpendicular
    /// or parallel to the main's axis. Relaxed mode loosens these limits to 0.95 and 0.08.
    /// </summary>
    private static bool RouteIsValid(IList<XYZ> points, XYZ direction, XYZ axis, double minLength,
        bool joinAtEnd, bool relax = false)
    {
        if (points == null || points.Count < 2)
        {
            return false;
        }
        XYZ current = points[1] - points[0];
        if (current.GetLength() <= minLength * 0.5)
        {
            return false;
        }
        current = current.Normalize();
        double alignStep = relax ? 0.95 : DirectionAlign;
        if (current.DotProduct(direction) < alignStep)
        {
            return false;
        }
        for (int index = 2; index < points.Count; index++)
        {
            XYZ step = points[index] - points[index - 1];
            if (step.GetLength() <= minLength * 0.5)
            {
                return false;
            }
            XYZ unitStep = step.Normalize();
            double turnStep = relax ? 0.08 : OrthoDotMax;
            if (System.Math.Abs(unitStep.DotProduct(current)) > turnStep)
            {
                return false;
            }
            current = unitStep;
        }
        double finalAngle = System.Math.Abs(current.DotProduct(axis));
        double captureStep = relax ? 0.95 : PrincipalSnap;
        return finalAngle <= (relax ? 0.08 : OrthoDotMax) || finalAngle >= captureStep;
    }

    /// <summary>
    /// Returns the translation that makes the main's line cross the connector's line: the offset's
    /// component along their common normal. Example: main along X through the origin and connector
    /// at (0,5,2) facing -Y give a normal of -Z and a shift of (0,0,2). For parallel lines it
    /// returns the full perpendicular offset, putting the main onto the connector's line.
    /// </summary>
    private static XYZ ShiftToIntersect(XYZ linePoint, XYZ axis, XYZ origin, XYZ direction)
    {
        axis = axis.Normalize();
        direction = direction.Normalize();
        XYZ normal = axis.CrossProduct(direction);
        if (normal.GetLength() < 1e-8)
        {
            XYZ delta = origin - linePoint;
            return delta - axis * delta.DotProduct(axis);
        }
        XYZ planeNormal = normal.Normalize();
        double signedAway = (origin - linePoint).DotProduct(planeNormal);
        return planeNormal * signedAway;
    }

    /// <summary>
    /// Solves where two lines pass closest: lineParameter along the main's axis from linePoint, and
    /// sideParameter along the connector's direction from origin, where negative means behind.
    /// Example: linePoint at the origin with axis X, and origin (4,-3,0) facing +Y, give 4 and 3.
    /// Parallel lines give the projection and 0. It always returns true.
    /// </summary>
    private static bool TryAxisParameter(XYZ linePoint, XYZ axis, XYZ origin, XYZ direction,
        out double lineParameter, out double sideParameter)
    {
        axis = axis.Normalize();
        direction = direction.Normalize();
        XYZ normal = axis.CrossProduct(direction);
        double normalLengthSquared = normal.DotProduct(normal);
        if (normalLengthSquared < 1e-12)
        {
            lineParameter = (origin - linePoint).DotProduct(axis);
            sideParameter = 0;
            return true;
        }
        lineParameter = (origin - linePoint).CrossProduct(direction).DotProduct(normal) / normalLengthSquared;
        XYZ sideNormal = direction.CrossProduct(axis);
        double sideLengthSquared = sideNormal.DotProduct(sideNormal);
        sideParameter = sideLengthSquared < 1e-12
            ? 0
            : (linePoint - origin).CrossProduct(axis).DotProduct(sideNormal) / sideLengthSquared;
        return true;
    }

    /// <summary>
    /// Picks the listed curve nearest the point. A projection whose parameter lies outside the
    /// curve's end parameters (with PointEpsilon slack) is penalized by 10000, so any in-range
    /// piece wins. Missing elements and curves without location curves are skipped.
    /// </summary>
    private static bool TryFindPart(Document doc, IList<ElementId> parts, XYZ point,
        out MEPCurve best, out XYZ onCurve)
    {
        best = null;
        onCurve = null;
        double bestDistance = double.MaxValue;
        foreach (ElementId id in parts)
        {
            if (doc.GetElement(id) is not MEPCurve curve || !curve.IsValidObject)
            {
                continue;
            }
            Curve geometry = (curve.Location as LocationCurve)?.Curve;
            if (geometry == null)
            {
                continue;
            }
            IntersectionResult projection = geometry.Project(point);
            if (projection == null)
            {
                continue;
            }
            double start = geometry.GetEndParameter(0);
            double end = geometry.GetEndParameter(1);
            double minimum = System.Math.Min(start, end) - PointEpsilon;
            double maximum = System.Math.Max(start, end) + PointEpsilon;
            double distance = projection.Parameter >= minimum && projection.Parameter <= maximum
                ? projection.Distance
                : projection.Distance + 10000;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = curve;
                onCurve = projection.XYZPoint;
            }
        }
        return best != null;
    }

    /// <summary>
    /// The sample only decides whether a pipe or a duct is created. The type, system type and level
    /// come from the arguments.
    /// </summary>
    private static MEPCurve CreateSegment(Document doc, MEPCurve sample, ElementId typeId,
        ElementId systemTypeId, ElementId levelId, XYZ start, XYZ end)
    {
        if (sample is Pipe)
        {
            return Pipe.Create(doc, systemTypeId, typeId, levelId, start, end);
        }
        return Duct.Create(doc, systemTypeId, typeId, levelId, start, end);
    }

    /// <summary>
    /// Copies a connector's size onto a new segment. Pipes require a round connector and get its
    /// diameter. Ducts get a diameter from a round connector, or width and height otherwise. Throws
    /// when the shape does not fit or the parameter is missing or read-only.
    /// </summary>
    private static void ApplySize(MEPCurve segment, Connector source)
    {
        if (segment is Pipe)
        {
            if (source.Shape != ConnectorProfileType.Round)
            {
                throw new InvalidOperationException("Для трубы нужен круглый коннектор");
            }
            Parameter diameter = segment.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (diameter == null || diameter.IsReadOnly)
            {
                throw new InvalidOperationException("Нельзя задать диаметр ветки");
            }
            diameter.Set(source.Radius * 2);
            return;
        }
        if (source.Shape == ConnectorProfileType.Round)
        {
            Parameter diameter = segment.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
            if (diameter == null || diameter.IsReadOnly)
            {
                throw new InvalidOperationException("Сечение коннектора не подходит к типу магистрали");
            }
            diameter.Set(source.Radius * 2);
            return;
        }
        Parameter width = segment.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
        Parameter height = segment.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
        if (width == null || height == null || width.IsReadOnly || height.IsReadOnly)
        {
            throw new InvalidOperationException("Сечение коннектора не подходит к типу магистрали");
        }
        width.Set(source.Width);
        height.Set(source.Height);
    }

    /// <summary>
    /// Sizes a segment like the main, from the main's first End connector when it has one,
    /// otherwise from its diameter or width and height parameters.
    /// </summary>
    private static void ApplySizeFromMain(MEPCurve segment, MEPCurve main)
    {
        Connector connector = SizeConnector(main, null);
        if (connector != null)
        {
            ApplySize(segment, connector);
            return;
        }
        if (segment is Pipe)
        {
            Parameter mainDiameter = main.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            Parameter diameter = segment.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (mainDiameter == null || diameter == null || diameter.IsReadOnly)
            {
                throw new InvalidOperationException("Нельзя задать диаметр ветки");
            }
            diameter.Set(mainDiameter.AsDouble());
            return;
        }
        Parameter mainSize = main.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
        Parameter size = segment.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
        if (mainSize != null && size != null && !size.IsReadOnly)
        {
            size.Set(mainSize.AsDouble());
            return;
        }
        Parameter mainWidth = main.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
        Parameter mainHeight = main.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
        Parameter width = segment.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
        Parameter height = segment.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
        if (mainWidth == null || mainHeight == null || width == null || height == null || width.IsReadOnly || height.IsReadOnly)
        {
            throw new InvalidOperationException("Нельзя задать сечение ветки");
        }
        width.Set(mainWidth.AsDouble());
        height.Set(mainHeight.AsDouble());
    }

    /// <summary>
    /// With a null prefer, returns the first End connector the manager lists; otherwise the End
    /// connector nearest prefer. Null when the curve has none.
    /// </summary>
    private static Connector SizeConnector(MEPCurve curve, XYZ prefer)
    {
        ConnectorManager manager = curve?.ConnectorManager;
        if (manager == null)
        {
            return null;
        }
        Connector picked = null;
        double pickDistance = double.MaxValue;
        foreach (Connector connector in manager.Connectors)
        {
            if (connector.ConnectorType != ConnectorType.End)
            {
                continue;
            }
            if (prefer == null)
            {
                return connector;
            }
            double distanceToConnector = connector.Origin.DistanceTo(prefer);
            if (distanceToConnector < pickDistance)
            {
                pickDistance = distanceToConnector;
                picked = connector;
            }
        }
        return picked;
    }

    /// <summary>
    /// Reads the main type's preferred junction. Falls back to Tee when the type is missing or
    /// reading it throws, so tee attempts stay allowed.
    /// </summary>
    private static JunctionType JunctionOf(Document doc, MEPCurve main)
    {
        if (doc.GetElement(main.GetTypeId()) is not MEPCurveType mainType)
        {
            return JunctionType.Tee;
        }
        try
        {
            return mainType.PreferredJunctionType;
        }
        catch (Exception)
        {
            return JunctionType.Tee;
        }
    }

    /// <summary>
    /// Returns InvalidElementId when the parameter is missing or does not hold an element id, which
    /// ConnectJob treats as a failure.
    /// </summary>
    private static ElementId SystemTypeId(MEPCurve main)
    {
        BuiltInParameter parameter = main is Pipe
            ? BuiltInParameter.RBS_PIPE_SYSTEM_TYPE_PARAM
            : BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM;
        Parameter system = main.get_Parameter(parameter);
        if (system == null || system.StorageType != StorageType.ElementId)
        {
            return ElementId.InvalidElementId;
        }
        return system.AsElementId();
    }

    /// <summary>
    /// Level for new segments, in order of preference: the equipment's level, the main's reference
    /// level, a level found from the main's parameters, then the level whose elevation is nearest
    /// the point's Z.
    /// </summary>
    private static ElementId ResolveLevel(Document doc, ElementId equipmentLevel, MEPCurve main, XYZ point)
    {
        if (IsLevel(doc, equipmentLevel))
        {
            return equipmentLevel;
        }
        if (main?.ReferenceLevel != null)
        {
            return main.ReferenceLevel.Id;
        }
        ElementId fromParameter = LevelFromParameters(main);
        if (IsLevel(doc, fromParameter))
        {
            return fromParameter;
        }
        return NearestLevel(doc, point);
    }

    /// <summary>
    /// Compares each level's elevation with the point's Z. Throws when the project has no levels.
    /// </summary>
    private static ElementId NearestLevel(Document doc, XYZ point)
    {
        Level best = null;
        double bestDistance = double.MaxValue;
        foreach (Level level in new FilteredElementCollector(doc).OfClass(typeof(Level)))
        {
            double distance = System.Math.Abs(level.Elevation - point.Z);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = level;
            }
        }
        if (best == null)
        {
            throw new InvalidOperationException("В проекте нет уровней");
        }
        return best.Id;
    }

    /// <summary>
    /// Returns the element id a parameter holds, or InvalidElementId when it is null or not of
    /// element-id storage.
    /// </summary>
    private static ElementId LevelParameter(Parameter parameter)
    {
        if (parameter == null || parameter.StorageType != StorageType.ElementId)
        {
            return ElementId.InvalidElementId;
        }
        return parameter.AsElementId();
    }

    private static bool IsLevel(Document doc, ElementId id)
    {
        return id != null && id != ElementId.InvalidElementId && doc.GetElement(id) is Level;
    }

    /// <summary>
    /// Matches parameter names containing the Russian or English word for level,
    /// case-insensitively. A failure to read the name counts as no match.
    /// </summary>
    private static bool IsLevelName(Parameter parameter)
    {
        try
        {
            string name = parameter?.Definition?.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            return name.IndexOf("уровень", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Sets Phase Created when a valid phase id is given and the parameter is writable. Otherwise
    /// it does nothing.
    /// </summary>
    private static void ApplyPhase(Element element, ElementId phaseId)
    {
        if (element == null || phaseId == null || phaseId == ElementId.InvalidElementId)
        {
            return;
        }
        Parameter phase = element.get_Parameter(BuiltInParameter.PHASE_CREATED);
        if (phase != null && !phase.IsReadOnly)
        {
            phase.Set(phaseId);
        }
    }

    /// <summary>
    /// Moves new elements to the active workset in workshared documents. Any failure is ignored,
    /// leaving Revit's default workset.
    /// </summary>
    private static void ApplyWorkset(Document doc, Element element)
    {
        if (doc == null || element == null || !doc.IsWorkshared)
        {
            return;
        }
        try
        {
            WorksetId active = doc.GetWorksetTable().GetActiveWorksetId();
            Parameter workset = element.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
            if (workset == null || workset.IsReadOnly || active == null)
            {
                return;
            }
            workset.Set(active.IntegerValue);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Piping connectors match only pipes and HVAC connectors only ducts. Every other domain
    /// matches nothing.
    /// </summary>
    private static bool SameDomain(Domain domain, MEPCurve curve)
    {
        if (domain == Domain.DomainPiping)
        {
            return curve is Pipe;
        }
        return domain == Domain.DomainHvac && curve is Duct;
    }

    /// <summary>
    /// Two specific classifications must be equal. A main whose classification is open accepts any
    /// connector. A connector whose classification is open matches only open mains. Example: a
    /// SupplyAir connector pairs with a Hydronic main, but a Hydronic connector does not pair with
    /// a SupplyAir main.
    /// </summary>
    private static bool SameSystem(MEPSystemClassification classification, MEPCurve curve)
    {
        MEPSystemClassification other = ClassificationOf(curve);
        if (!IsOpenClassification(classification) && !IsOpenClassification(other))
        {
            return classification == other;
        }
        if (IsOpenClassification(other))
        {
            return true;
        }
        if (IsOpenClassification(classification))
        {
            return false;
        }
        return classification == other;
    }

    /// <summary>
    /// OtherPipe, Hydronic and Undefined count as open, meaning not tied to one specific system.
    /// </summary>
    private static bool IsOpenClassification(MEPSystemClassification classification)
    {
        return classification == MEPSystemClassification.OtherPipe
            || classification == MEPSystemClassification.Hydronic
            || classification == MEPSystemClassification.Undefined;
    }

    /// <summary>
    /// Casts the connector's pipe or duct system type to a classification for its domain. Other
    /// domains, or a failed read, give Undefined.
    /// </summary>
    private static MEPSystemClassification ClassificationOf(Connector connector)
    {
        if (connector == null)
        {
            return MEPSystemClassification.Undefined;
        }
        try
        {
            if (connector.Domain == Domain.DomainPiping)
            {
                return (MEPSystemClassification)connector.PipeSystemType;
            }
            if (connector.Domain == Domain.DomainHvac)
            {
                return (MEPSystemClassification)connector.DuctSystemType;
            }
        }
        catch (Exception)
        {
        }
        return MEPSystemClassification.Undefined;
    }

    /// <summary>
    /// Reads the classification from the curve's system type element. Undefined when there is none
    /// or reading fails.
    /// </summary>
    private static MEPSystemClassification ClassificationOf(MEPCurve curve)
    {
        if (curve == null)
        {
            return MEPSystemClassification.Undefined;
        }
        try
        {
            ElementId typeId = SystemTypeId(curve);
            if (curve.Document.GetElement(typeId) is MEPSystemType type)
            {
                return type.SystemClassification;
            }
        }
        catch (Exception)
        {
        }
        return MEPSystemClassification.Undefined;
    }

    /// <summary>
    /// Returns null when the connector has a usable size: a positive radius for round connectors,
    /// or positive width and height for others. Otherwise it returns the failure text.
    /// </summary>
    private static string SizeError(Connector connector)
    {
        if (connector.Shape == ConnectorProfileType.Round)
        {
            return connector.Radius > 1e-9 ? null : "Не задан диаметр коннектора";
        }
        if (connector.Width > 1e-9 && connector.Height > 1e-9)
        {
            return null;
        }
        return "Не задано сечение коннектора";
    }

    /// <summary>
    /// Different shapes never count as close. Otherwise radius, or width and height, must differ by
    /// less than 1/304.8 (1 mm in internal feet).
    /// </summary>
    private static bool SizesClose(Connector first, Connector second)
    {
        if (first.Shape != second.Shape)
        {
            return false;
        }
        const double epsilon = 1.0 / 304.8;
        if (first.Shape == ConnectorProfileType.Round)
        {
            return System.Math.Abs(first.Radius - second.Radius) < epsilon;
        }
        return System.Math.Abs(first.Width - second.Width) < epsilon
            && System.Math.Abs(first.Height - second.Height) < epsilon;
    }

    /// <summary>
    /// Only straight location curves longer than 1e-9 count, so arcs and degenerate curves are
    /// rejected.
    /// </summary>
    private static bool TryGetLine(MEPCurve curve, out Line line)
    {
        line = (curve?.Location as LocationCurve)?.Curve as Line;
        return line != null && line.Length > 1e-9;
    }

    /// <summary>
    /// True if any connector of the curve is connected, not only its End connectors.
    /// </summary>
    private static bool HasConnection(MEPCurve curve)
    {
        foreach (Connector connector in curve.ConnectorManager.Connectors)
        {
            if (connector.IsConnected)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when a connected End connector lies within 10 × PointEpsilon of the given point.
    /// </summary>
    private static bool EndConnected(MEPCurve curve, XYZ end)
    {
        foreach (Connector connector in curve.ConnectorManager.Connectors)
        {
            if (connector.ConnectorType != ConnectorType.End)
            {
                continue;
            }
            if (connector.IsConnected && connector.Origin.DistanceTo(end) < PointEpsilon * 10)
            {
                return true;
            }
        }
        return false;
    }

    private static Connector FindConnector(Element element, int connectorId)
    {
        ConnectorManager manager = ManagerOf(element);
        if (manager == null)
        {
            return null;
        }
        foreach (Connector connector in manager.Connectors)
        {
            if (connector.Id == connectorId)
            {
                return connector;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the nearest connector of any type, connected or not. Throws when the element has no
    /// connector manager or no connectors.
    /// </summary>
    private static Connector NearestConnector(Element element, XYZ point)
    {
        Connector best = null;
        double bestDistance = double.MaxValue;
        ConnectorManager manager = ManagerOf(element);
        if (manager == null)
        {
            throw new InvalidOperationException("У элемента нет коннектора");
        }
        foreach (Connector connector in manager.Connectors)
        {
            double distance = connector.Origin.DistanceTo(point);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = connector;
            }
        }
        if (best == null)
        {
            throw new InvalidOperationException("У элемента нет коннектора");
        }
        return best;
    }

    /// <summary>
    /// Returns the nearest unconnected End connector, but falls back to the nearest connector of
    /// any kind. Callers must therefore still check IsConnected. Null only when the element has no
    /// connector manager.
    /// </summary>
    private static Connector NearestFreeEnd(Element element, XYZ point)
    {
        Connector best = null;
        double bestDistance = double.MaxValue;
        ConnectorManager manager = ManagerOf(element);
        if (manager == null)
        {
            return null;
        }
        foreach (Connector connector in manager.Connectors)
        {
            if (connector.ConnectorType != ConnectorType.End || connector.IsConnected)
            {
                continue;
            }
            double distance = connector.Origin.DistanceTo(point);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = connector;
            }
        }
        return best ?? NearestConnector(element, point);
    }

    /// <summary>
    /// Equipment and fittings keep connectors on their MEP model, curves on themselves. Any other
    /// element has none.
    /// </summary>
    private static ConnectorManager ManagerOf(Element element)
    {
        if (element is FamilyInstance fittingInstance)
        {
            return fittingInstance.MEPModel?.ConnectorManager;
        }
        if (element is MEPCurve curve)
        {
            return curve.ConnectorManager;
        }
        return null;
    }

    /// <summary>
    /// Groups jobs by main id, keeping mains and their jobs in first-seen order.
    /// </summary>
    private static List<List<Job>> GroupByMain(List<Job> jobs)
    {
        Dictionary<long, List<Job>> map = new Dictionary<long, List<Job>>();
        List<long> order = new List<long>();
        foreach (Job job in jobs)
        {
            if (!map.TryGetValue(job.MainId, out List<Job> group))
            {
                group = new List<Job>();
                map.Add(job.MainId, group);
                order.Add(job.MainId);
            }
            group.Add(job);
        }
        List<List<Job>> groups = new List<List<Job>>();
        foreach (long id in order)
        {
            groups.Add(map[id]);
        }
        return groups;
    }

    /// <summary>
    /// Marks a job failed and records one message. Further calls for the same job do nothing.
    /// </summary>
    private static void Mark(Job job, List<string> failures, string reason)
    {
        if (job.Failed)
        {
            return;
        }
        job.Failed = true;
        failures.Add(Describe(job, reason));
    }

    /// <summary>
    /// Falls back to a generic word when the symbol has no family name.
    /// </summary>
    private static string Label(FamilyInstance equipment)
    {
        string family = equipment.Symbol?.FamilyName;
        if (string.IsNullOrWhiteSpace(family))
        {
            family = "Оборудование";
        }
        return family + " / " + equipment.Name + " (id " + RevitElementId.Long(equipment.Id) + ")";
    }

    private static string Describe(Job job, string reason)
    {
        return Describe(job.Equipment, job.ConnectorId, reason);
    }

    private static string Describe(FamilyInstance equipment, int connectorId, string reason)
    {
        return Label(equipment) + ", коннектор " + connectorId + ": " + reason;
    }

    /// <summary>
    /// Prefers the inner exception's message, which often carries the more specific cause, and uses
    /// a generic text when neither message has content.
    /// </summary>
    private static string Reason(Exception ex)
    {
        if (ex == null)
        {
            return "Неизвестная ошибка";
        }
        string message = ex.InnerException?.Message;
        if (string.IsNullOrWhiteSpace(message))
        {
            message = ex.Message;
        }
        return string.IsNullOrWhiteSpace(message)
            ? "Неизвестная ошибка"
            : message;
    }

    /// <summary>
    /// One connector-to-main pairing. The geometry is captured before any change, and Failed is set
    /// when its main could not be aligned.
    /// </summary>
    private sealed class Job
    {
        public FamilyInstance Equipment { get; set; }
        public int ConnectorId { get; set; }
        public XYZ Origin { get; set; }
        public XYZ Direction { get; set; }
        public MEPCurve Main { get; set; }
        public long MainId { get; set; }
        public ElementId LevelId { get; set; }
        public ElementId PhaseId { get; set; }
        public bool Failed { get; set; }
        /// <summary>
        /// Set for pairings made by the leftover passes, so AlignGroup leaves the main where it is.
        /// </summary>
        public bool SkipAlign { get; set; }
    }

    /// <summary>
    /// A connector waiting for a main. The flags record how far main matching got, which selects
    /// the failure text.
    /// </summary>
    private sealed class Pending
    {
        public FamilyInstance Equipment { get; set; }
        public int ConnectorId { get; set; }
        public XYZ Origin { get; set; }
        public XYZ Direction { get; set; }
        public Domain Domain { get; set; }
        public MEPSystemClassification Classification { get; set; }
        public ElementId LevelId { get; set; }
        public ElementId PhaseId { get; set; }
        public bool SawDomain { get; set; }
        public bool SawLine { get; set; }
        public bool SawCurve { get; set; }
    }

    /// <summary>
    /// One scored connector-to-main option for the greedy passes.
    /// </summary>
    private sealed class Candidate
    {
        public int PendingIndex { get; set; }
        public MEPCurve Main { get; set; }
        public long MainId { get; set; }
        /// <summary>
        /// Closest-approach distance from TryMeasure, plus 10000 when the main is behind and 100
        /// when the systems differ.
        /// </summary>
        public double Score { get; set; }
        public double Along { get; set; }
    }

    /// <summary>
    /// A main considered by ordered pairing.
    /// </summary>
    private sealed class PipeSlot
    {
        public MEPCurve Main { get; set; }
        public long Id { get; set; }
        /// <summary>
        /// Distance of the main's midpoint ahead of the connector centroid along the facing
        /// direction.
        /// </summary>
        public double Depth { get; set; }
        /// <summary>
        /// Lateral position where the centroid projects onto the main's line.
        /// </summary>
        public double Order { get; set; }
    }

    /// <summary>
    /// Failure preprocessor shared across all transactions of a run. Its static Notes list gathers
    /// failure texts until Run calls Reset before the next job.
    /// </summary>
    private sealed class WarningSwallower : IFailuresPreprocessor
    {
        private static readonly List<string> Notes = new List<string>();

        public static void Reset()
        {
            Notes.Clear();
        }

        public static string Describe(string fallback)
        {
            if (Notes.Count == 0)
            {
                return fallback;
            }
            return string.Join("; ", Notes.Distinct());
        }

        /// <summary>
        /// First pass: records each message's text, flags a modified pipe or duct, deletes
        /// warnings, and collects elements of auto-deletable errors. It then deletes those elements
        /// and, on the remaining messages, deletes warnings again and resolves auto-deletable
        /// errors by deletion. A modified pipe or duct makes it return ProceedWithRollBack, so the
        /// transaction does not commit and Run reports the recorded texts.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            bool pipingModified = false;
            List<ElementId> doomed = new List<ElementId>();
            foreach (FailureMessageAccessor failure in accessor.GetFailureMessages().ToList())
            {
                FailureDefinitionId id = failure.GetFailureDefinitionId();
                Remember(failure);
                if (id == BuiltInFailures.PipingFailures.DuctPipeModified)
                {
                    pipingModified = true;
                }
                else if (failure.GetSeverity() == FailureSeverity.Warning)
                {
                    accessor.DeleteWarning(failure);
                }
                else if (ShouldAutoDelete(failure))
                {
                    CollectIds(failure.GetFailingElementIds(), doomed);
                    CollectIds(failure.GetAdditionalElementIds(), doomed);
                }
            }
            if (doomed.Count > 0)
            {
                try
                {
                    // Deletion failures are ignored; the second pass then tries each failure's own
                    // resolution instead.
                    accessor.DeleteElements(doomed.Distinct().ToList());
                }
                catch (Exception)
                {
                }
            }
            foreach (FailureMessageAccessor failure in accessor.GetFailureMessages().ToList())
            {
                if (failure.GetSeverity() == FailureSeverity.Warning)
                {
                    accessor.DeleteWarning(failure);
                    continue;
                }
                if (!ShouldAutoDelete(failure))
                {
                    continue;
                }
                try
                {
                    if (failure.HasResolutionOfType(FailureResolutionType.DeleteElements))
                    {
                        failure.SetCurrentResolutionType(FailureResolutionType.DeleteElements);
                        accessor.ResolveFailure(failure);
                    }
                    IList<ElementId> failed = failure.GetFailingElementIds().ToList();
                    if (failed.Count > 0)
                    {
                        accessor.DeleteElements(failed);
                    }
                }
                catch (Exception)
                {
                }
            }
            return pipingModified
                ? FailureProcessingResult.ProceedWithRollBack
                : FailureProcessingResult.Continue;
        }

        /// <summary>
        /// Records each distinct description once. Reading errors are ignored.
        /// </summary>
        private static void Remember(FailureMessageAccessor failure)
        {
            try
            {
                string text = failure.GetDescriptionText();
                if (!string.IsNullOrWhiteSpace(text) && !Notes.Contains(text))
                {
                    Notes.Add(text);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Auto-deletable failures are the built-in too-short line failures, messages whose text
        /// mentions a too-short curve in Russian or English, and any error that offers a
        /// delete-elements resolution.
        /// </summary>
        private static bool ShouldAutoDelete(FailureMessageAccessor failure)
        {
            FailureDefinitionId id = failure.GetFailureDefinitionId();
            if (id == BuiltInFailures.CurveFailures.LineTooShortError
                || id == BuiltInFailures.CurveFailures.LineTooShortWarning)
            {
                return true;
            }
            string text = string.Empty;
            try
            {
                text = failure.GetDescriptionText() ?? string.Empty;
            }
            catch (Exception)
            {
            }
            if (text.IndexOf("коротк", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("too short", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
            try
            {
                return failure.GetSeverity() == FailureSeverity.Error
                    && failure.HasResolutionOfType(FailureResolutionType.DeleteElements);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Skips null and invalid ids. Duplicates are removed later by the caller.
        /// </summary>
        private static void CollectIds(ICollection<ElementId> source, List<ElementId> sink)
        {
            if (source == null)
            {
                return;
            }
            foreach (ElementId id in source)
            {
                if (id != null && id != ElementId.InvalidElementId)
                {
                    sink.Add(id);
                }
            }
        }
    }

}
