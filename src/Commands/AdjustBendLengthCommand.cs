/*
 * Changes the overall length of conduit bends or straight runs by moving their outer conduit ends.
 * Run has the user pick elements, grows the pick across connected conduit and fittings, and groups
 * the result through BendGroupService. It rejects a pick that mixes bends and straights, then
 * hands one or many groups to a single or multiple handler. Each handler shows
 * AdjustBendLengthOptionsForm and turns an absolute or relative input into a shortening amount
 * (current minus target). That amount is either split over both ends by TryAdjustBothEnds or
 * applied at one picked end by TrimOuterEnd, all inside one TransactionGroup that is merged on
 * success and rolled back otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using alleBex.BendId.Integration.Core;
using alleBex.BendId.Integration.Selection;
using alleBex.BendId.Integration.UI;

namespace alleBex.BendId.Integration.Commands;

/// <summary>
/// Manual transaction mode means Revit opens no transaction around Execute, so the command can open
/// its own TransactionGroup and one Transaction per edit.
/// </summary>
[Transaction(TransactionMode.Manual)]
[Regeneration(RegenerationOption.Manual)]
internal sealed class AdjustBendLengthCommand : IExternalCommand
{
    /// <summary>
    /// Used both as the title of every dialog and as the name of the transaction group and of the
    /// per-bend transactions.
    /// </summary>
    private const string CommandName = "Adjust Length";
    /// <summary>
    /// 0.1 ft is 1.2 inches. It is the default minimum remaining length in TrimOuterEnd and the
    /// margin CanTrim keeps, so it applies to the single-selection one-end paths.
    /// </summary>
    private const double MinimumConduitLengthFeet = 0.1;
    /// <summary>
    /// Lengths and moves closer than 0.001 ft (about 0.012 inch) are treated as equal, as zero, or
    /// as not worth moving.
    /// </summary>
    private const double LengthToleranceFeet = 0.001;

    // Shortest run an adjusted end conduit may keep: a 1/4" stub.
    private const double OneEndMinimumRemainderFeet = 0.25 / 12D;

    /// <summary>
    /// Revit calls this entry point; it passes only the application on, so Run needs nothing from
    /// ExternalCommandData.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return Run(commandData.Application);
    }

    internal static Result Run(UIApplication uiApplication)
    {
        // ActiveUIDocument is null when no project is open, so both the UI document and its
        // Document are checked before anything is picked.
        UIDocument uiDocument = uiApplication.ActiveUIDocument;
        Document document = uiDocument?.Document;
        if (uiDocument == null || document == null)
        {
            TaskDialog.Show(CommandName, "Open a Revit project document before running this command.");
            return Result.Failed;
        }

        SelectionUtility.ClearSelection(uiDocument);

        List<BendGroup> bendGroups;
        List<BendGroup> straightOnlyGroups;
        // Settings are read once and reused for the Bend Id parameter name, every length audit and
        // the post-edit check.
        BendIdSettings settings = BendIdSettingsStorage.Load(document);
        // The loop repeats only when a pick mixes bends and straights. An empty pick, including
        // Esc, leaves the command as Cancelled.
        while (true)
        {
            IReadOnlyList<ElementId> pickedIds = PickBendElements(uiDocument);
            if (pickedIds.Count == 0)
            {
                return Result.Cancelled;
            }

            // Grouping runs over the whole connected network rather than the raw pick, so a bend
            // is built from all its members even when the user clicked a single elbow.
            IReadOnlyCollection<ElementId> connectedElementIds = ExpandConnectedSupportedElements(document, pickedIds);
            BendGroupService groupService = new();
            BendGroupResult bendGroupResult = groupService.Build(document, connectedElementIds);
            // Keeps only groups that hold at least one picked element, so runs reached only
            // through the expansion are not edited. For example, picking one elbow of bend A
            // coupled to bend B keeps A and drops B.
            bendGroups = bendGroupResult.Groups.Where(g => g.ElementIds.Any(id => pickedIds.Contains(id))).ToList();
            straightOnlyGroups = bendGroupResult.StraightOnlyGroups.Where(g => g.ElementIds.Any(id => pickedIds.Contains(id))).ToList();

            // A mix of both kinds is refused and the user picks again, because each kind is routed
            // to a different handler below.
            if (bendGroups.Count > 0 && straightOnlyGroups.Count > 0)
            {
                TaskDialog.Show(CommandName,
                    "The selection contains both bends and straights. Select only bends or only straights.");
                continue;
            }

            break;
        }

        // Reached when the pick held neither a valid bend nor a straight, for example only
        // fittings that belong to no recognised group.
        if (bendGroups.Count == 0 && straightOnlyGroups.Count == 0)
        {
            TaskDialog.Show(CommandName,
                "No valid bends or straights were found from the selected elements. Select conduit or conduit fittings that belong to valid bends, or straight conduits.");
            return Result.Cancelled;
        }

        using TransactionGroup transactionGroup = new(document, CommandName);
        // Every Transaction the handlers commit sits inside this group, so the whole command can
        // be undone or discarded as one unit.
        transactionGroup.Start();

        Result runResult;
        try
        {
            // Straights are checked first, which is sound because the pick loop guarantees that at
            // most one of the two lists is non-empty.
            runResult = straightOnlyGroups.Count > 0
                ? straightOnlyGroups.Count == 1
                    ? RunSingleStraight(uiDocument, document, settings, straightOnlyGroups[0])
                    : RunMultipleStraights(uiDocument, document, settings, straightOnlyGroups)
                : bendGroups.Count == 1
                    ? RunSingleBend(uiDocument, document, settings, bendGroups[0])
                    : RunMultipleBends(uiDocument, document, settings, bendGroups);
        }
        catch
        {
            // An exception from any handler discards all edits made so far before it propagates.
            transactionGroup.RollBack();
            throw;
        }

        // Assimilate merges the inner commits into a single undo entry. Any other result rolls
        // back the group, which also undoes transactions the handler had already committed.
        if (runResult == Result.Succeeded)
        {
            transactionGroup.Assimilate();
        }
        else
        {
            transactionGroup.RollBack();
        }

        return runResult;
    }

    /// <summary>
    /// Measures one bend, asks for a target and adjusts either both ends or one end chosen by the
    /// user. It then runs the optional post-edit check and reports original, final and target
    /// lengths.
    /// </summary>
    private static Result RunSingleBend(UIDocument uiDocument, Document document, BendIdSettings settings, BendGroup selectedGroup)
    {
        BendLengthService lengthService = new();
        // The audited length is the basis for the delta and for the report, so final and original
        // values are measured the same way.
        double currentLengthFeet = ElongationService.CalculateAuditLengthFeet(document, selectedGroup.ElementIds, settings, lengthService);
        string bendIdValue = GetBendIdValue(document, selectedGroup.ElementIds, settings.ParameterName);

        using AdjustBendLengthOptionsForm form = new(
            [
                $"Bend Id: {bendIdValue}",
                $"Current calculated length: {currentLengthFeet.ToString("0.###", CultureInfo.InvariantCulture)}'",
            ],
            "Adjust length equally - Move both ends of the bend equally to reach the target.",
            "Adjust end - Select a stationary end; the opposite end moves to reach the target.");
        // Closing or cancelling the options form ends the command before any model change.
        if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return Result.Cancelled;
        }

        // Relative input is added to the current length. For example, current 12.5 ft with -2 ft
        // gives a target of 10.5 ft; absolute input is used as given.
        double targetLengthFeet = form.UseRelativeAdjustment
            ? currentLengthFeet + form.RelativeAdjustmentFeet
            : form.TargetLengthFeet;
        // A target of 0.001 ft or less cannot be built, so the command stops before any edit.
        if (targetLengthFeet <= LengthToleranceFeet)
        {
            TaskDialog.Show(CommandName, "The adjustment would reduce the bend length to zero or below.");
            return Result.Cancelled;
        }

        // A positive delta shortens and a negative delta lengthens. For example, 12.5 - 10.5 = 2
        // ft to remove, which the equal method splits as 1 ft per end when room allows.
        double deltaFeet = currentLengthFeet - targetLengthFeet;
        // Nothing is edited here, yet Succeeded lets Run assimilate the empty group.
        if (Math.Abs(deltaFeet) < LengthToleranceFeet)
        {
            TaskDialog.Show(CommandName, "The bend is already at the requested overall length.");
            return Result.Succeeded;
        }

        // Both methods need exactly two outer conduits; a group with branches or closed loops
        // yields a different count and is refused.
        IReadOnlyList<TerminalConduitInfo> terminalConduits = GetTerminalConduits(document, selectedGroup.ElementIds);
        if (terminalConduits.Count != 2)
        {
            TaskDialog.Show(CommandName, "Unable to adjust this bend. Expected exactly two straight conduit ends for adjustment.");
            return Result.Cancelled;
        }

        bool limited = false;
        // Each helper opens and closes its own Transaction and shows its own failure dialog, so a
        // false here only needs to cancel.
        bool adjusted = form.UseOneEndMethod
            ? TryAdjustOneEnd(document, uiDocument, terminalConduits, deltaFeet, out limited)
            : TryAdjustEqually(document, terminalConduits, deltaFeet, out limited);
        if (!adjusted)
        {
            return Result.Cancelled;
        }

        string checkSummary = null;
        // The check runs on elements reachable from the group, after the edit is committed.
        if (PostEditLengthCheck.ShouldRun(settings))
        {
            checkSummary = PostEditLengthCheck.ApplyToReachable(document, selectedGroup.ElementIds, settings);
        }

        // The group is measured again because a limited move or the fittings can leave the final
        // length different from the target.
        double finalLengthFeet = ElongationService.CalculateAuditLengthFeet(document, selectedGroup.ElementIds, settings, lengthService);
        string resultMessage =
            $"Adjustment complete.\n\nOriginal length: {currentLengthFeet.ToString("0.###", CultureInfo.InvariantCulture)}'\nFinal length: {finalLengthFeet.ToString("0.###", CultureInfo.InvariantCulture)}'\nTarget length: {targetLengthFeet.ToString("0.###", CultureInfo.InvariantCulture)}'";
        // limited is set when a move was capped by the 1/4" remainder or by a coupling meeting a
        // fitting.
        if (limited)
        {
            resultMessage +=
                $"\n\nThe adjustment encountered a fitting; a 1/4\" straight was kept and the bend length was set to {LengthText.FormatFeetAsFeetInches(finalLengthFeet, 64)} instead of the target.";
        }

        if (checkSummary != null)
        {
            resultMessage += $"\n\n{checkSummary}";
        }

        TaskDialog.Show(CommandName, resultMessage);

        return Result.Succeeded;
    }

    /// <summary>
    /// Applies one target or one relative offset to several bends. Equal adjustment runs here bend
    /// by bend, while the one-end method is passed to AdjustBendsAtOneEnd.
    /// </summary>
    private static Result RunMultipleBends(UIDocument uiDocument, Document document, BendIdSettings settings, IReadOnlyList<BendGroup> selectedGroups)
    {
        BendLengthService lengthService = new();
        // Each bend is measured once up front; the values feed both the min–max range shown in the
        // form and each bend's target.
        List<(BendGroup Group, double Length)> groupsWithLength = selectedGroups
            .Select(group => (group, ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService)))
            .ToList();

        double minLength = groupsWithLength.Min(entry => entry.Length);
        double maxLength = groupsWithLength.Max(entry => entry.Length);

        using AdjustBendLengthOptionsForm form = new(
            [
                $"Bends selected: {selectedGroups.Count}",
                $"Current calculated lengths: {minLength.ToString("0.###", CultureInfo.InvariantCulture)}' - {maxLength.ToString("0.###", CultureInfo.InvariantCulture)}'",
            ],
            "Adjust length equally - Move both ends of each bend equally to reach the target.",
            "Adjust one end - Select the end to move on each bend; it is adjusted to reach the target.");
        if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return Result.Cancelled;
        }

        // In relative mode the same offset is added to every bend's own length; otherwise every
        // bend gets the same absolute target.
        bool isRelative = form.UseRelativeAdjustment;
        double targetValue = isRelative
            ? form.RelativeAdjustmentFeet
            : form.TargetLengthFeet;

        // The one-end path measures each bend again itself, so the lengths gathered above are not
        // passed on.
        if (form.UseOneEndMethod)
        {
            return AdjustBendsAtOneEnd(uiDocument, document, settings, selectedGroups, isRelative, targetValue);
        }

        int adjustedCount = 0;
        List<string> skipped = new();
        List<string> limitedMessages = new();
        List<IReadOnlyCollection<ElementId>> adjustedGroupIds = new();
        foreach ((BendGroup group, double current) in groupsWithLength)
        {
            string bendIdValue = GetBendIdValue(document, group.ElementIds, settings.ParameterName);
            // For example, bends of 10 ft and 12 ft with +0.5 ft get targets of 10.5 ft and 12.5
            // ft.
            double target = isRelative ? current + targetValue : targetValue;
            if (target <= LengthToleranceFeet)
            {
                skipped.Add($"{bendIdValue}: the adjustment would reduce the bend length to zero or below.");
                continue;
            }

            double deltaFeet = current - target;
            if (Math.Abs(deltaFeet) < LengthToleranceFeet)
            {
                // A bend already within tolerance counts as adjusted although nothing is edited.
                adjustedCount++;
                continue;
            }

            IReadOnlyList<TerminalConduitInfo> terminalConduits = GetTerminalConduits(document, group.ElementIds);
            if (terminalConduits.Count != 2)
            {
                skipped.Add($"{bendIdValue}: expected exactly two straight conduit ends.");
                continue;
            }

            using Transaction transaction = new(document, CommandName);
            // One Transaction per bend means a failed bend rolls back alone while the ones already
            // committed stay in the outer group.
            transaction.Start();
            if (!TryAdjustBothEnds(document, terminalConduits, deltaFeet, out bool limited, out string failReason))
            {
                transaction.RollBack();
                // failReason is null when the geometry edit failed rather than a capacity check,
                // hence the generic fallback text.
                skipped.Add($"{bendIdValue}: {failReason ?? "adjustment failed while modifying conduit geometry"}.");
                continue;
            }

            transaction.Commit();

            adjustedCount++;
            // Only bends that were actually edited feed the post-edit check.
            adjustedGroupIds.Add(group.ElementIds);
            if (limited)
            {
                // A capped bend is measured again so the message reports the length it really
                // reached.
                double partialLengthFeet = ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService);
                limitedMessages.Add($"{bendIdValue}: the adjustment encountered a fitting; a 1/4\" straight was kept. Bend length set to {LengthText.FormatFeetAsFeetInches(partialLengthFeet, 64)} instead.");
            }
        }

        string checkSummary = null;
        // With no edited bends there is nothing to check, so the check is skipped.
        if (PostEditLengthCheck.ShouldRun(settings) && adjustedGroupIds.Count > 0)
        {
            checkSummary = PostEditLengthCheck.ApplyToReachable(
                document,
                adjustedGroupIds.SelectMany(ids => ids),
                settings);
        }

        // The custom format always shows a sign, for example +1.5' or -0.25'.
        string resultMessage = isRelative
            ? $"Adjusted {adjustedCount} of {selectedGroups.Count} bend(s) by {targetValue.ToString("+0.###;-0.###", CultureInfo.InvariantCulture)}'."
            : $"Adjusted {adjustedCount} of {selectedGroups.Count} bend(s) to {targetValue.ToString("0.###", CultureInfo.InvariantCulture)}'.";
        if (limitedMessages.Count > 0)
        {
            resultMessage += $"\n\n{string.Join("\n", limitedMessages)}";
        }

        if (skipped.Count > 0)
        {
            resultMessage += $"\n\nSkipped:\n{string.Join("\n", skipped)}";
        }

        if (checkSummary != null)
        {
            resultMessage += $"\n\n{checkSummary}";
        }

        TaskDialog.Show(CommandName, resultMessage);

        // Succeeded is returned even when every bend was skipped, so the group is assimilated with
        // whatever was committed.
        return Result.Succeeded;
    }

    /// <summary>
    /// Same flow as RunSingleBend, but ends come from GetStraightTerminals, which also accepts a
    /// single conduit, and the one-end method uses a point pick.
    /// </summary>
    private static Result RunSingleStraight(UIDocument uiDocument, Document document, BendIdSettings settings, BendGroup selectedGroup)
    {
        BendLengthService lengthService = new();
        double currentLengthFeet = ElongationService.CalculateAuditLengthFeet(document, selectedGroup.ElementIds, settings, lengthService);

        using AdjustBendLengthOptionsForm form = new(
            [
                "Straight selected.",
                $"Current calculated length: {currentLengthFeet.ToString("0.###", CultureInfo.InvariantCulture)}'",
            ],
            "Adjust length equally - Move both ends of the straight equally to reach the target.",
            "Adjust end - Select a stationary end; the opposite end moves to reach the target.");
        if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return Result.Cancelled;
        }

        double targetLengthFeet = form.UseRelativeAdjustment
            ? currentLengthFeet + form.RelativeAdjustmentFeet
            : form.TargetLengthFeet;
        if (targetLengthFeet <= LengthToleranceFeet)
        {
            TaskDialog.Show(CommandName, "The adjustment would reduce the straight length to zero or below.");
            return Result.Cancelled;
        }

        double deltaFeet = currentLengthFeet - targetLengthFeet;
        if (Math.Abs(deltaFeet) < LengthToleranceFeet)
        {
            TaskDialog.Show(CommandName, "The straight is already at the requested overall length.");
            return Result.Succeeded;
        }

        // Unlike bend groups, a lone conduit yields two ends here that share one element id.
        IReadOnlyList<TerminalConduitInfo> terminalConduits = GetStraightTerminals(document, selectedGroup);
        if (terminalConduits.Count != 2)
        {
            TaskDialog.Show(CommandName, "Unable to adjust this straight. Expected exactly two conduit ends for adjustment.");
            return Result.Cancelled;
        }

        bool limited = false;
        // The straight one-end method receives the group so the pick can be checked against its
        // members.
        bool adjusted = form.UseOneEndMethod
            ? TryAdjustStraightOneEnd(document, uiDocument, selectedGroup, terminalConduits, deltaFeet, out limited)
            : TryAdjustEqually(document, terminalConduits, deltaFeet, out limited);
        if (!adjusted)
        {
            return Result.Cancelled;
        }

        string checkSummary = null;
        if (PostEditLengthCheck.ShouldRun(settings))
        {
            checkSummary = PostEditLengthCheck.ApplyToReachable(document, selectedGroup.ElementIds, settings);
        }

        double finalLengthFeet = ElongationService.CalculateAuditLengthFeet(document, selectedGroup.ElementIds, settings, lengthService);
        string resultMessage =
            $"Adjustment complete.\n\nOriginal length: {currentLengthFeet.ToString("0.###", CultureInfo.InvariantCulture)}'\nFinal length: {finalLengthFeet.ToString("0.###", CultureInfo.InvariantCulture)}'\nTarget length: {targetLengthFeet.ToString("0.###", CultureInfo.InvariantCulture)}'";
        if (limited)
        {
            resultMessage +=
                $"\n\nThe adjustment encountered a fitting; a 1/4\" straight was kept and the length was set to {LengthText.FormatFeetAsFeetInches(finalLengthFeet, 64)} instead of the target.";
        }

        if (checkSummary != null)
        {
            resultMessage += $"\n\n{checkSummary}";
        }

        TaskDialog.Show(CommandName, resultMessage);

        return Result.Succeeded;
    }

    /// <summary>
    /// Same batch flow as RunMultipleBends, applied to straight groups, which carry no Bend Id.
    /// </summary>
    private static Result RunMultipleStraights(UIDocument uiDocument, Document document, BendIdSettings settings, IReadOnlyList<BendGroup> selectedGroups)
    {
        BendLengthService lengthService = new();
        List<(BendGroup Group, double Length)> groupsWithLength = selectedGroups
            .Select(group => (group, ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService)))
            .ToList();

        double minLength = groupsWithLength.Min(entry => entry.Length);
        double maxLength = groupsWithLength.Max(entry => entry.Length);

        using AdjustBendLengthOptionsForm form = new(
            [
                $"Straights selected: {selectedGroups.Count}",
                $"Current calculated lengths: {minLength.ToString("0.###", CultureInfo.InvariantCulture)}' - {maxLength.ToString("0.###", CultureInfo.InvariantCulture)}'",
            ],
            "Adjust length equally - Move both ends of each straight equally to reach the target.",
            "Adjust one end - Click the end to move on each straight; it is adjusted to reach the target.");
        if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return Result.Cancelled;
        }

        bool isRelative = form.UseRelativeAdjustment;
        double targetValue = isRelative
            ? form.RelativeAdjustmentFeet
            : form.TargetLengthFeet;

        if (form.UseOneEndMethod)
        {
            return AdjustStraightsAtOneEnd(uiDocument, document, settings, selectedGroups, isRelative, targetValue);
        }

        int adjustedCount = 0;
        List<string> skipped = new();
        List<string> limitedMessages = new();
        List<IReadOnlyCollection<ElementId>> adjustedGroupIds = new();
        for (int i = 0; i < groupsWithLength.Count; i++)
        {
            (BendGroup group, double current) = groupsWithLength[i];
            // Straights are labelled by their position in the selected list, starting at 1.
            string label = $"Straight {i + 1}";

            double target = isRelative ? current + targetValue : targetValue;
            if (target <= LengthToleranceFeet)
            {
                skipped.Add($"{label}: the adjustment would reduce the straight length to zero or below.");
                continue;
            }

            double deltaFeet = current - target;
            if (Math.Abs(deltaFeet) < LengthToleranceFeet)
            {
                adjustedCount++;
                continue;
            }

            IReadOnlyList<TerminalConduitInfo> terminalConduits = GetStraightTerminals(document, group);
            if (terminalConduits.Count != 2)
            {
                skipped.Add($"{label}: expected exactly two conduit ends.");
                continue;
            }

            using Transaction transaction = new(document, CommandName);
            transaction.Start();
            // A standalone conduit reaches TryAdjustBothEnds with both ends on the same element,
            // where each end's shortening room is halved.
            if (!TryAdjustBothEnds(document, terminalConduits, deltaFeet, out bool limited, out string failReason))
            {
                transaction.RollBack();
                skipped.Add($"{label}: {failReason ?? "adjustment failed while modifying conduit geometry"}.");
                continue;
            }

            transaction.Commit();

            adjustedCount++;
            adjustedGroupIds.Add(group.ElementIds);
            if (limited)
            {
                double partialLengthFeet = ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService);
                limitedMessages.Add($"{label}: the adjustment encountered a fitting; a 1/4\" straight was kept. Length set to {LengthText.FormatFeetAsFeetInches(partialLengthFeet, 64)} instead.");
            }
        }

        string checkSummary = null;
        if (PostEditLengthCheck.ShouldRun(settings) && adjustedGroupIds.Count > 0)
        {
            checkSummary = PostEditLengthCheck.ApplyToReachable(
                document,
                adjustedGroupIds.SelectMany(ids => ids),
                settings);
        }

        string resultMessage = isRelative
            ? $"Adjusted {adjustedCount} of {selectedGroups.Count} straight(s) by {targetValue.ToString("+0.###;-0.###", CultureInfo.InvariantCulture)}'."
            : $"Adjusted {adjustedCount} of {selectedGroups.Count} straight(s) to {targetValue.ToString("0.###", CultureInfo.InvariantCulture)}'.";
        if (limitedMessages.Count > 0)
        {
            resultMessage += $"\n\n{string.Join("\n", limitedMessages)}";
        }

        if (skipped.Count > 0)
        {
            resultMessage += $"\n\nSkipped:\n{string.Join("\n", skipped)}";
        }

        if (checkSummary != null)
        {
            resultMessage += $"\n\n{checkSummary}";
        }

        TaskDialog.Show(CommandName, resultMessage);

        return Result.Succeeded;
    }

    /// <summary>
    /// Applies the change at a user-clicked moving end of each straight. All ends are collected in
    /// one multi-pick before any edit, then each straight is capped, edited in its own Transaction
    /// and reported.
    /// </summary>
    private static Result AdjustStraightsAtOneEnd(UIDocument uiDocument, Document document, BendIdSettings settings, IReadOnlyList<BendGroup> selectedGroups, bool isRelative, double valueFeet)
    {
        // An empty list, from Esc or from picks without a point, cancels the whole batch before
        // any edit.
        IReadOnlyList<(ElementId ElementId, XYZ Point)> pickedEnds = PickStraightMovingEnds(uiDocument);
        if (pickedEnds.Count == 0)
        {
            return Result.Cancelled;
        }

        BendLengthService lengthService = new();

        int adjusted = 0;
        int partiallyAdjusted = 0;
        List<string> skipped = new();
        List<string> limitedMessages = new();
        List<IReadOnlyCollection<ElementId>> adjustedGroupIds = new();

        for (int index = 0; index < selectedGroups.Count; index++)
        {
            BendGroup group = selectedGroups[index];
            string label = $"Straight {index + 1}";

            // Each straight is measured here, inside the loop, after earlier straights may already
            // have been edited.
            double current = ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService);
            double target = isRelative ? current + valueFeet : valueFeet;
            if (target <= LengthToleranceFeet)
            {
                skipped.Add($"{label}: the adjustment would reduce the straight length to zero or below.");
                continue;
            }

            double delta = current - target;
            if (Math.Abs(delta) < LengthToleranceFeet)
            {
                adjusted++;
                continue;
            }

            IReadOnlyList<TerminalConduitInfo> terminals = GetStraightTerminals(document, group);
            if (terminals.Count != 2)
            {
                skipped.Add($"{label}: expected exactly two conduit ends.");
                continue;
            }

            // The first pick that landed on any member of this straight wins; further picks on the
            // same straight are ignored.
            HashSet<ElementId> groupIdSet = group.ElementIds.ToHashSet();
            (ElementId ElementId, XYZ Point) pickOnGroup = pickedEnds.FirstOrDefault(
                pick => groupIdSet.Contains(pick.ElementId));
            // A default tuple from FirstOrDefault has a null ElementId, which means no pick
            // belonged to this straight.
            if (pickOnGroup.ElementId == null)
            {
                skipped.Add($"{label}: no end was selected for this straight.");
                continue;
            }

            // The end whose outer connector is closest to the clicked point moves. For example, on
            // a 10 ft conduit a click 2 ft from one end selects that end.
            TerminalConduitInfo chosen = terminals
                .OrderBy(terminal => terminal.OuterConnectorOrigin.DistanceTo(pickOnGroup.Point))
                .First();

            double trim = delta;
            bool limited = false;
            bool limitedByCoupling = false;
            // A shortening is capped so the chosen conduit keeps 1/4". For example, a 0.5 ft
            // conduit and a 1 ft delta give capacity 0.479 ft, so the trim becomes 0.479 ft and
            // limited is set.
            if (trim > 0)
            {
                double capacity = GetConduitLength(document, chosen) - OneEndMinimumRemainderFeet;
                if (capacity <= LengthToleranceFeet)
                {
                    skipped.Add($"{label}: the selected end is already at the 1/4\" minimum.");
                    continue;
                }

                if (trim > capacity)
                {
                    trim = capacity;
                    limited = true;
                }
            }
            else
            {
                // A lengthening is capped by how far the coupling at that end can slide; null
                // means nothing limits it.
                double? capacity = GetCouplingSlideLimitFeet(document, chosen);
                if (capacity.HasValue && -trim > capacity.Value)
                {
                    if (capacity.Value <= LengthToleranceFeet)
                    {
                        skipped.Add($"{label}: the coupling at the selected end is already against a fitting.");
                        continue;
                    }

                    // The trim stays negative, so the end still moves outward, only by the slide
                    // limit.
                    trim = -capacity.Value;
                    limitedByCoupling = true;
                }
            }

            using Transaction transaction = new(document, "Adjust Length One End");
            transaction.Start();
            // The 1/4" minimum is passed explicitly, so this path can go closer to the end than
            // the 0.1 ft default.
            if (TrimOuterEnd(document, chosen, trim, minimumRemainingFeet: OneEndMinimumRemainderFeet))
            {
                transaction.Commit();
                adjusted++;
                adjustedGroupIds.Add(group.ElementIds);
                if (limited)
                {
                    partiallyAdjusted++;
                }

                if (limitedByCoupling)
                {
                    double partialLengthFeet = ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService);
                    limitedMessages.Add($"{label}: could not be set to the defined length due to encountering a fitting. Length set to {LengthText.FormatFeetAsFeetInches(partialLengthFeet, 64)} instead.");
                }
            }
            else
            {
                transaction.RollBack();
                skipped.Add($"{label}: adjustment failed while modifying conduit geometry.");
            }
        }

        string checkSummary = null;
        if (PostEditLengthCheck.ShouldRun(settings) && adjustedGroupIds.Count > 0)
        {
            checkSummary = PostEditLengthCheck.ApplyToReachable(
                document,
                adjustedGroupIds.SelectMany(ids => ids),
                settings);
        }

        string resultMessage = isRelative
            ? $"Adjusted {adjusted} of {selectedGroups.Count} straight(s) by {valueFeet.ToString("+0.###;-0.###", CultureInfo.InvariantCulture)}'."
            : $"Adjusted {adjusted} of {selectedGroups.Count} straight(s) to {valueFeet.ToString("0.###", CultureInfo.InvariantCulture)}'.";
        // Only shortenings capped at 1/4" are counted here; coupling caps are reported per
        // straight through limitedMessages.
        if (partiallyAdjusted > 0)
        {
            resultMessage += $"\nPartially adjusted (the selected end stopped at the 1/4\" minimum): {partiallyAdjusted}";
        }

        if (limitedMessages.Count > 0)
        {
            resultMessage += $"\n\n{string.Join("\n", limitedMessages)}";
        }

        if (skipped.Count > 0)
        {
            resultMessage += $"\n\nSkipped:\n{string.Join("\n", skipped)}";
        }

        if (checkSummary != null)
        {
            resultMessage += $"\n\n{checkSummary}";
        }

        TaskDialog.Show(CommandName, resultMessage);

        return Result.Succeeded;
    }

    /// <summary>
    /// Moves the end opposite a user-picked stationary end of a straight. The move is checked with
    /// CanTrim, capped by the coupling slide limit and done in its own Transaction.
    /// </summary>
    private static bool TryAdjustStraightOneEnd(Document document, UIDocument uiDocument, BendGroup group, IReadOnlyList<TerminalConduitInfo> terminals, double deltaFeet, out bool limited)
    {
        limited = false;
        TerminalConduitInfo stationaryEnd = PickStraightEnd(
            uiDocument,
            group,
            terminals,
            "Click the straight near the end that stays stationary.");
        if (stationaryEnd is null)
        {
            return false;
        }

        // ReferenceEquals is needed because for a standalone conduit both ends carry the same
        // ElementId, so comparing ids could not tell them apart.
        TerminalConduitInfo movingEnd = terminals.First(terminal => !ReferenceEquals(terminal, stationaryEnd));

        // CanTrim keeps 0.1 ft on a shortening and always allows a lengthening.
        if (!CanTrim(document, movingEnd, deltaFeet))
        {
            TaskDialog.Show(
                CommandName,
                "Unable to adjust selected end. The moving conduit is too short.");
            return false;
        }

        // A lengthening slides the coupling at the moving end no farther than the next conduit allows.
        double? slideLimitFeet = deltaFeet < 0D ? GetCouplingSlideLimitFeet(document, movingEnd) : null;
        // For example, a delta of -3 ft with a slide limit of 1.2 ft sets limited and lengthens by
        // only 1.2 ft.
        limited = slideLimitFeet.HasValue && -deltaFeet > slideLimitFeet.Value;
        deltaFeet = limited ? -slideLimitFeet.Value : deltaFeet;

        using Transaction transaction = new(document, "Adjust Length One End");
        transaction.Start();
        // The default 0.1 ft minimum applies here, not the 1/4" used by the batch paths.
        if (!TrimOuterEnd(document, movingEnd, deltaFeet))
        {
            transaction.RollBack();
            TaskDialog.Show(CommandName, "Adjustment failed while modifying conduit geometry.");
            return false;
        }

        transaction.Commit();
        return true;
    }

    private static IReadOnlyList<TerminalConduitInfo> GetStraightTerminals(Document document, BendGroup group)
    {
        // A straight run qualifies when exactly two of its conduits form the outer ends.
        IReadOnlyList<TerminalConduitInfo> terminals = GetTerminalConduits(document, group.ElementIds);
        // Two group conduits with an outer connector mark a multi-conduit straight run.
        if (terminals.Count == 2)
        {
            return terminals;
        }

        // A single standalone conduit uses its own two connectors as the two ends.
        if (group.ElementIds.Count == 1 &&
            document.GetElement(group.ElementIds.First()) is Conduit standaloneStraightConduit &&
            (standaloneStraightConduit as MEPCurve)?.ConnectorManager?.Connectors?.Cast<Connector>().ToList() is { Count: 2 } connectors)
        {
            // Both entries carry the same element id and differ only in which connector is the
            // outer one.
            return
            [
                new TerminalConduitInfo
                {
                    ElementId = standaloneStraightConduit.Id,
                    OuterConnectorOrigin = connectors[0].Origin,
                },
                new TerminalConduitInfo
                {
                    ElementId = standaloneStraightConduit.Id,
                    OuterConnectorOrigin = connectors[1].Origin,
                },
            ];
        }

        // Any other shape returns no ends, which every caller reports as a wrong count.
        return Array.Empty<TerminalConduitInfo>();
    }

    /// <summary>
    /// Repeats a point pick until it lands on a member of the group, then returns the terminal
    /// whose outer connector is nearest the clicked point. Esc returns null.
    /// </summary>
    private static TerminalConduitInfo PickStraightEnd(
        UIDocument uiDocument,
        BendGroup group,
        IReadOnlyList<TerminalConduitInfo> terminals,
        string prompt)
    {
        HashSet<ElementId> groupIdSet = group.ElementIds.ToHashSet();
        while (true)
        {
            try
            {
                // A point pick is used because the click position, not just the element, decides
                // which end is meant.
                Reference picked = uiDocument.Selection.PickObject(
                    ObjectType.PointOnElement,
                    new StraightEndSelectionFilter(),
                    prompt);

                // The click must land on an element of this group and carry a point; otherwise the
                // user is told and asked again.
                if (picked?.ElementId != null && picked.GlobalPoint != null && groupIdSet.Contains(picked.ElementId))
                {
                    return terminals
                        .OrderBy(terminal => terminal.OuterConnectorOrigin.DistanceTo(picked.GlobalPoint))
                        .First();
                }

                TaskDialog.Show(CommandName, "Invalid end selection. Click the selected straight near one of its ends.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Cancelling the pick returns null, which callers treat as a quiet cancel.
                return null;
            }
        }
    }

    /// <summary>
    /// Collects one clicked point per straight in a single multi-pick. References without an
    /// element or a point are dropped, and cancelling returns an empty list.
    /// </summary>
    private static IReadOnlyList<(ElementId ElementId, XYZ Point)> PickStraightMovingEnds(UIDocument uiDocument)
    {
        try
        {
            return uiDocument.Selection.PickObjects(
                    ObjectType.PointOnElement,
                    new StraightEndSelectionFilter(),
                    "Click each straight near the end to move, then click Finish.")
                .Where(reference => reference?.ElementId != null && reference.GlobalPoint != null)
                .Select(reference => (reference.ElementId, reference.GlobalPoint))
                .ToList();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return Array.Empty<(ElementId ElementId, XYZ Point)>();
        }
    }

    /// <summary>
    /// Adjusts one group to an absolute target by splitting the change over both ends. It returns
    /// true only when an edit was committed; it returns false when the group is already within
    /// tolerance, has no two terminals, or the edit failed.
    /// </summary>
    internal static bool TryAdjustGroupToTarget(
        Document document,
        IReadOnlyCollection<ElementId> groupElementIds,
        double targetFeet,
        BendIdSettings settings,
        out double finalLengthFeet)
    {
        BendLengthService lengthService = new();
        // On every false return finalLengthFeet keeps this pre-edit measurement.
        finalLengthFeet = ElongationService.CalculateAuditLengthFeet(document, groupElementIds, settings, lengthService);

        double deltaFeet = finalLengthFeet - targetFeet;
        if (Math.Abs(deltaFeet) < LengthToleranceFeet)
        {
            return false;
        }

        IReadOnlyList<TerminalConduitInfo> terminalConduits = GetTerminalConduits(document, groupElementIds);
        if (terminalConduits.Count != 2)
        {
            return false;
        }

        using Transaction transaction = new(document, CommandName);
        // Starts its own Transaction, so callers must not have one open on the document, since
        // Revit does not nest transactions.
        transaction.Start();
        if (!TryAdjustBothEnds(document, terminalConduits, deltaFeet, out bool limited, out string failReason))
        {
            transaction.RollBack();
            return false;
        }

        transaction.Commit();

        // Measured again after commit so the caller gets the length actually reached.
        finalLengthFeet = ElongationService.CalculateAuditLengthFeet(document, groupElementIds, settings, lengthService);
        return true;
    }

    // Shifts each terminal end to split |deltaFeet| as evenly as the fittings allow. An end whose
    // move has no capacity stops where it is possible and the other end moves the rest, so the
    // adjustment lands exactly on the requested length as far as the geometry permits.
    private static bool TryAdjustBothEnds(Document document, IReadOnlyList<TerminalConduitInfo> terminalConduits, double deltaFeet, out bool limited, out string failReason)
    {
        limited = false;
        failReason = null;

        // When both ends are the same conduit, the two moves reach that conduit together,
        // so each end's share of the room is halved to keep the combined move within it.
        bool endsShareConduit = terminalConduits[0].ElementId == terminalConduits[1].ElementId;
        // Room for one end in the direction of the move: shortening room comes from the conduit
        // length and lengthening room from the coupling slide limit.
        double CapacityFeet(TerminalConduitInfo terminal)
        {
            if (deltaFeet > 0)
            {
                // Math.Max stops a conduit already shorter than 1/4" from showing negative room.
                double available = Math.Max(0D, GetConduitLength(document, terminal) - OneEndMinimumRemainderFeet);
                return endsShareConduit ? available / 2D : available;
            }

            // Unlimited when the moving coupling slides free with no fitting in its path.
            return GetCouplingSlideLimitFeet(document, terminal) ?? double.PositiveInfinity;
        }

        double magnitude = Math.Abs(deltaFeet);
        double capacity0 = CapacityFeet(terminalConduits[0]);
        double capacity1 = CapacityFeet(terminalConduits[1]);
        // The first line offers end 0 half the change, the second gives end 1 the rest within its
        // room, and the third lets end 0 take back what end 1 could not. For example, magnitude 1
        // with rooms 5 and 0.1 gives 0.5, then 0.1, then end 0 takes 0.9.
        double half = Math.Min(magnitude / 2D, capacity0);
        double other = Math.Min(magnitude - half, capacity1);
        half = Math.Min(magnitude - other, capacity0);
        // With rooms 0.2 and 0.3 against a 1 ft change, only 0.5 ft can move, so limited is set
        // and the length stops short of the target.
        limited = half + other < magnitude - LengthToleranceFeet;
        // Fails only when neither end can move more than the tolerance; the reason matches the
        // direction of the change.
        if (half + other <= LengthToleranceFeet)
        {
            failReason = deltaFeet > 0
                ? "both end conduits are already at the 1/4\" minimum"
                : "the couplings at both ends are already against fittings";
            return false;
        }

        // The sign is put back so TrimOuterEnd shortens for a positive delta and lengthens for a
        // negative one.
        double signFeet = deltaFeet > 0 ? 1D : -1D;
        // If the second end fails after the first has moved, false is returned and the caller's
        // rollback undoes both moves.
        if (half > LengthToleranceFeet && !TrimOuterEnd(document, terminalConduits[0], signFeet * half, OneEndMinimumRemainderFeet))
        {
            return false;
        }

        if (other > LengthToleranceFeet && !TrimOuterEnd(document, terminalConduits[1], signFeet * other, OneEndMinimumRemainderFeet))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Moves one user-picked end conduit per bend. Ends are picked once for the whole batch; each
    /// bend is then measured, capped like the straight version and edited in its own Transaction.
    /// </summary>
    private static Result AdjustBendsAtOneEnd(UIDocument uiDocument, Document document, BendIdSettings settings, IReadOnlyList<BendGroup> selectedGroups, bool isRelative, double valueFeet)
    {
        // Picks are whole conduits, not points, so a bend's end is found by element id.
        HashSet<ElementId> pickedEndIds = PickMovingEnds(uiDocument);
        if (pickedEndIds.Count == 0)
        {
            return Result.Cancelled;
        }

        BendLengthService lengthService = new();

        int adjusted = 0;
        int partiallyAdjusted = 0;
        List<string> skipped = new();
        List<string> limitedMessages = new();
        List<IReadOnlyCollection<ElementId>> adjustedGroupIds = new();

        foreach (BendGroup group in selectedGroups)
        {
            string bendIdValue = GetBendIdValue(document, group.ElementIds, settings.ParameterName);
            double current = ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService);
            double target = isRelative ? current + valueFeet : valueFeet;
            if (target <= LengthToleranceFeet)
            {
                skipped.Add($"{bendIdValue}: the adjustment would reduce the bend length to zero or below.");
                continue;
            }

            double delta = current - target;
            if (Math.Abs(delta) < LengthToleranceFeet)
            {
                adjusted++;
                continue;
            }

            IReadOnlyList<TerminalConduitInfo> terminalConduits = GetTerminalConduits(document, group.ElementIds);
            if (terminalConduits.Count != 2)
            {
                skipped.Add($"{bendIdValue}: expected exactly two straight conduit ends.");
                continue;
            }

            // If both terminal conduits of a bend were picked, the one that comes first in
            // terminal order moves.
            TerminalConduitInfo picked = terminalConduits.FirstOrDefault(terminal => pickedEndIds.Contains(terminal.ElementId));
            if (picked == null)
            {
                skipped.Add($"{bendIdValue}: no end conduit was selected for this bend.");
                continue;
            }

            double trim = delta;
            bool limited = false;
            bool limitedByCoupling = false;
            if (trim > 0)
            {
                // For example, a 0.3 ft end conduit leaves 0.279 ft of shortening room; a larger
                // delta is capped there and counted as partial.
                double capacity = GetConduitLength(document, picked) - OneEndMinimumRemainderFeet;
                if (capacity <= LengthToleranceFeet)
                {
                    skipped.Add($"{bendIdValue}: the selected end is already at the 1/4\" minimum.");
                    continue;
                }

                if (trim > capacity)
                {
                    trim = capacity;
                    limited = true;
                }
            }
            else
            {
                // A lengthening beyond the coupling slide limit is capped, or skipped when the
                // limit is already within tolerance.
                double? capacity = GetCouplingSlideLimitFeet(document, picked);
                if (capacity.HasValue && -trim > capacity.Value)
                {
                    if (capacity.Value <= LengthToleranceFeet)
                    {
                        skipped.Add($"{bendIdValue}: the coupling at the selected end is already against a fitting.");
                        continue;
                    }

                    trim = -capacity.Value;
                    limitedByCoupling = true;
                }
            }

            using Transaction transaction = new(document, "Adjust Length One End");
            transaction.Start();
            // The 1/4" minimum is passed explicitly, matching the capacity computed above.
            if (TrimOuterEnd(document, picked, trim, minimumRemainingFeet: OneEndMinimumRemainderFeet))
            {
                transaction.Commit();
                adjusted++;
                adjustedGroupIds.Add(group.ElementIds);
                if (limited)
                {
                    partiallyAdjusted++;
                }

                if (limitedByCoupling)
                {
                    double partialLengthFeet = ElongationService.CalculateAuditLengthFeet(document, group.ElementIds, settings, lengthService);
                    limitedMessages.Add($"{bendIdValue}: run could not be set to the defined length due to encountering a fitting. Bend length set to {LengthText.FormatFeetAsFeetInches(partialLengthFeet, 64)} instead.");
                }
            }
            else
            {
                transaction.RollBack();
                skipped.Add($"{bendIdValue}: adjustment failed while modifying conduit geometry.");
            }
        }

        string checkSummary = null;
        if (PostEditLengthCheck.ShouldRun(settings) && adjustedGroupIds.Count > 0)
        {
            checkSummary = PostEditLengthCheck.ApplyToReachable(
                document,
                adjustedGroupIds.SelectMany(ids => ids),
                settings);
        }

        string resultMessage = isRelative
            ? $"Adjusted {adjusted} of {selectedGroups.Count} bend(s) by {valueFeet.ToString("+0.###;-0.###", CultureInfo.InvariantCulture)}'."
            : $"Adjusted {adjusted} of {selectedGroups.Count} bend(s) to {valueFeet.ToString("0.###", CultureInfo.InvariantCulture)}'.";
        if (partiallyAdjusted > 0)
        {
            resultMessage += $"\nPartially adjusted (the selected end stopped at the 1/4\" minimum): {partiallyAdjusted}";
        }

        if (limitedMessages.Count > 0)
        {
            resultMessage += $"\n\n{string.Join("\n", limitedMessages)}";
        }

        if (skipped.Count > 0)
        {
            resultMessage += $"\n\nSkipped:\n{string.Join("\n", skipped)}";
        }

        if (checkSummary != null)
        {
            resultMessage += $"\n\n{checkSummary}";
        }

        TaskDialog.Show(CommandName, resultMessage);

        return Result.Succeeded;
    }

    // Returns how far an attached coupling can still slide: the next conduit's length less the
    // 1/4" minimum, or zero when a fitting is next. No attached coupling, or nothing beyond it, is unlimited.
    private static double? GetCouplingSlideLimitFeet(Document document, TerminalConduitInfo conduitInfo)
    {
        // An element that is not a conduit, or has no connector or coupling at its outer end,
        // imposes no limit.
        if (document.GetElement(conduitInfo.ElementId) is not Conduit conduit)
        {
            return null;
        }

        // Only fittings joined at the outer connector are considered, since those are what
        // TrimOuterEnd moves with the end.
        List<ElementId> attachedIds = GetAttachedConnectorOrCouplingIds(conduit, conduitInfo.OuterConnectorOrigin);
        if (attachedIds.Count == 0)
        {
            return null;
        }

        double? limit = null;
        foreach (ElementId couplingId in attachedIds)
        {
            if (document.GetElement(couplingId) is not FamilyInstance coupling)
            {
                continue;
            }

            // Each connector of the coupling is followed to whatever is joined on its far side.
            foreach (Connector connector in ConnectorUtility.GetConnectors(coupling)?.Cast<Connector>() ?? Enumerable.Empty<Connector>())
            {
                foreach (Connector other in connector.AllRefs)
                {
                    // Only End connectors count, so logical or other connector types never set a
                    // limit.
                    if (other.ConnectorType != ConnectorType.End)
                    {
                        continue;
                    }

                    Element owner = other.Owner;
                    // The coupling itself, the conduit being moved and system owners are skipped,
                    // leaving only the next piece beyond the coupling.
                    if (owner == null || owner.Id == coupling.Id || owner.Id == conduit.Id || owner is MEPSystem)
                    {
                        continue;
                    }

                    // A straight conduit beyond gives its length less 1/4", for example 3 ft gives
                    // 2.979 ft. Any other element, such as a fitting, gives 0.
                    double available = owner is Conduit otherConduit
                        && otherConduit.Location is LocationCurve otherCurve
                        && otherCurve.Curve is Line otherLine
                        ? otherLine.Length - OneEndMinimumRemainderFeet
                        : 0D;
                    // With several pieces beyond, the smallest room wins so the slide clears all
                    // of them.
                    limit = limit.HasValue ? Math.Min(limit.Value, available) : available;
                }
            }
        }

        // Null when the couplings lead nowhere, which callers read as unlimited.
        return limit;
    }

    private static HashSet<ElementId> PickMovingEnds(UIDocument uiDocument)
    {
        try
        {
            // Conduits only; the picked ids are matched later against each bend's terminal
            // conduits, and cancelling returns an empty set.
            return uiDocument.Selection.PickObjects(
                    ObjectType.Element,
                    new ConduitOnlySelectionFilter(),
                    "Select end to move on each bend, then click Finish.")
                .Select(reference => reference.ElementId)
                .ToHashSet();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return new HashSet<ElementId>();
        }
    }

    // Reads the Bend Id parameter from any group member; returns "(none)" when there is none to show.
    private static string GetBendIdValue(Document document, IReadOnlyCollection<ElementId> groupElementIds, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(parameterName))
        {
            return "(none)";
        }

        // Members are tried in collection order, and the first non-blank string value is returned
        // trimmed.
        foreach (ElementId id in groupElementIds)
        {
            Parameter parameter = document.GetElement(id)?.LookupParameter(parameterName);
            if (parameter is { StorageType: StorageType.String })
            {
                string value = parameter.AsString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
        }

        return "(none)";
    }

    private static IReadOnlyList<ElementId> PickBendElements(UIDocument uiDocument)
    {
        try
        {
            // Only conduit and conduit fittings can be picked. Cancelling returns an empty list,
            // which Run reads as Cancelled.
            return uiDocument.Selection.PickObjects(
                    ObjectType.Element,
                    new alleBex.BendId.Integration.Selection.ConduitAndFittingSelectionFilter(),
                    "Select element(s) within one or more bends, or one or more straights (not both), then click Finish.")
                .Select(reference => reference.ElementId)
                .ToList();
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return Array.Empty<ElementId>();
        }
    }

    // Moves both terminal ends in one transaction and reports why it failed when it cannot.
    private static bool TryAdjustEqually(Document document, IReadOnlyList<TerminalConduitInfo> terminalConduits, double deltaFeet, out bool limited)
    {
        using Transaction transaction = new(document, "Adjust Length Equally");
        // Both end moves share this Transaction, so a failure at either end rolls both back.
        transaction.Start();

        if (!TryAdjustBothEnds(document, terminalConduits, deltaFeet, out limited, out string failReason))
        {
            transaction.RollBack();
            TaskDialog.Show(CommandName, $"Unable to adjust equally: {failReason ?? "adjustment failed while modifying conduit geometry"}.");
            return false;
        }

        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Moves the end opposite a user-picked stationary terminal conduit of a bend. The move is
    /// checked with CanTrim, capped by the coupling slide limit and done in its own Transaction.
    /// </summary>
    private static bool TryAdjustOneEnd(Document document, UIDocument uiDocument, IReadOnlyList<TerminalConduitInfo> terminalConduits, double deltaFeet, out bool limited)
    {
        limited = false;
        // Only the two terminal conduit ids are accepted, so the pick repeats until one of them is
        // chosen.
        ElementId stationaryId = PickStationaryEnd(uiDocument, terminalConduits.Select(item => item.ElementId).ToHashSet());
        if (stationaryId is null)
        {
            return false;
        }

        // The moving end is the terminal whose id differs from the stationary one.
        TerminalConduitInfo movingEnd = terminalConduits.FirstOrDefault(item => item.ElementId != stationaryId);
        if (movingEnd is null)
        {
            TaskDialog.Show(CommandName, "Unable to determine the moving end for adjustment.");
            return false;
        }

        if (!CanTrim(document, movingEnd, deltaFeet))
        {
            TaskDialog.Show(
                CommandName,
                "Unable to adjust selected end. The moving conduit is too short.");
            return false;
        }

        // A lengthening slides the coupling at the moving end no farther than the next conduit allows.
        double? slideLimitFeet = deltaFeet < 0D ? GetCouplingSlideLimitFeet(document, movingEnd) : null;
        limited = slideLimitFeet.HasValue && -deltaFeet > slideLimitFeet.Value;
        deltaFeet = limited ? -slideLimitFeet.Value : deltaFeet;

        using Transaction transaction = new(document, "Adjust Length One End");
        transaction.Start();
        // Uses the default 0.1 ft minimum remaining length.
        if (!TrimOuterEnd(document, movingEnd, deltaFeet))
        {
            transaction.RollBack();
            TaskDialog.Show(CommandName, "Adjustment failed while modifying conduit geometry.");
            return false;
        }

        transaction.Commit();

        return true;
    }

    /// <summary>
    /// Repeats an element pick until it hits one of the given terminal conduits. Esc returns null.
    /// </summary>
    private static ElementId PickStationaryEnd(UIDocument uiDocument, HashSet<ElementId> validTerminalIds)
    {
        while (true)
        {
            try
            {
                ElementId pickedId = uiDocument.Selection.PickObject(
                        ObjectType.Element,
                        new ConduitOnlySelectionFilter(),
                        "Select the stationary end conduit.")
                    ?.ElementId;

                if (pickedId != null && validTerminalIds.Contains(pickedId))
                {
                    return pickedId;
                }

                TaskDialog.Show(CommandName, "Invalid stationary end selection. Select one of the two terminal straight conduits in the bend.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Lengthening is always allowed. Shortening needs the trim to stay below length minus 0.1 ft;
    /// for example, on a 1 ft conduit 0.5 ft passes and 0.95 ft fails.
    /// </summary>
    private static bool CanTrim(Document document, TerminalConduitInfo conduitInfo, double trimFeet)
    {
        if (document.GetElement(conduitInfo.ElementId) is not Conduit conduit ||
            conduit.Location is not LocationCurve locationCurve ||
            locationCurve.Curve is not Line line)
        {
            return false;
        }

        // A conduit that is missing or not a straight line fails earlier, whatever the trim.
        return trimFeet < 0D || trimFeet < line.Length - MinimumConduitLengthFeet;
    }

    /// <summary>
    /// Moves the outer end of a straight conduit along its own axis and moves attached couplings or
    /// connectors at that end by the same vector. A positive trim shortens and a negative one
    /// lengthens.
    /// </summary>
    private static bool TrimOuterEnd(Document document, TerminalConduitInfo conduitInfo, double trimFeet, double minimumRemainingFeet = MinimumConduitLengthFeet)
    {
        if (document.GetElement(conduitInfo.ElementId) is not Conduit conduit ||
            conduit.Location is not LocationCurve locationCurve ||
            locationCurve.Curve is not Line line)
        {
            return false;
        }

        XYZ start = line.GetEndPoint(0);
        XYZ end = line.GetEndPoint(1);
        // The direction runs from start to end, so moving the start along it or the end against it
        // both shorten.
        XYZ direction = (end - start).Normalize();

        // The outer end is whichever line end is nearer the stored connector origin; a tie picks
        // the start.
        bool trimStart = start.DistanceTo(conduitInfo.OuterConnectorOrigin) <= end.DistanceTo(conduitInfo.OuterConnectorOrigin);
        // For example, a line from (0,0,0) to (10,0,0) with the outer end at the start and a trim
        // of 2 moves the start to (2,0,0), leaving 8 ft.
        XYZ translation = trimStart ? direction * trimFeet : direction.Negate() * trimFeet;

        List<ElementId> connectorIds = GetAttachedConnectorOrCouplingIds(conduit, conduitInfo.OuterConnectorOrigin);
        if (connectorIds.Count > 0)
        {
            // The fittings at that end move first so they stay joined at the conduit's new end
            // point.
            ElementTransformUtils.MoveElements(document, connectorIds, translation);
        }

        XYZ newStart = trimStart ? start + translation : start;
        XYZ newEnd = trimStart ? end : end + translation;
        // The fittings have already moved when this returns false, so it relies on the caller
        // rolling back its Transaction; every caller does.
        if (newStart.DistanceTo(newEnd) < minimumRemainingFeet - LengthToleranceFeet)
        {
            return false;
        }

        // Setting a new bound line changes the conduit's geometry; the stationary end point is
        // reused unchanged.
        locationCurve.Curve = Line.CreateBound(newStart, newEnd);

        return true;
    }

    // Current length, from the model's own curve rather than graphics.
    private static double GetConduitLength(Document document, TerminalConduitInfo conduitInfo)
    {
        // Returns 0 for anything that is not a straight conduit, which leaves it no shortening
        // room in the capacity checks.
        if (document.GetElement(conduitInfo.ElementId) is Conduit conduit &&
            conduit.Location is LocationCurve locationCurve &&
            locationCurve.Curve is Line line)
        {
            return line.Length;
        }

        return 0D;
    }

    /// <summary>
    /// Returns the distinct connector or coupling fittings joined at the conduit connector nearest
    /// the given outer point.
    /// </summary>
    private static List<ElementId> GetAttachedConnectorOrCouplingIds(Conduit conduit, XYZ outerConnectorOrigin)
    {
        List<ElementId> attachedIds = new();
        List<Connector> connectors = conduit.ConnectorManager?.Connectors?.Cast<Connector>().ToList()
            ?? new List<Connector>();
        if (connectors.Count == 0)
        {
            return attachedIds;
        }

        // The nearest connector is taken because the stored origin is matched by position, not by
        // identity.
        Connector targetConnector = connectors
            .OrderBy(connector => connector.Origin.DistanceTo(outerConnectorOrigin))
            .FirstOrDefault();
        if (targetConnector == null)
        {
            return attachedIds;
        }

        // AllRefs lists every connector joined here; only fittings owned by another element pass
        // the filters below.
        foreach (object connectedObject in targetConnector.AllRefs)
        {
            if (connectedObject is not Connector connectedConnector)
            {
                continue;
            }

            Element connectedElement = connectedConnector.Owner;
            if (connectedElement == null || connectedElement.Id == conduit.Id)
            {
                continue;
            }

            if (!IsConnectorOrCouplingElement(connectedElement))
            {
                continue;
            }

            attachedIds.Add(connectedElement.Id);
        }

        // Distinct keeps each element once in the list that MoveElements receives.
        return attachedIds.Distinct().ToList();
    }

    private static bool IsConnectorOrCouplingElement(Element element)
    {
        // Only the conduit fitting category qualifies; other elements are rejected before either
        // test runs.
        if (element?.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting)
        {
            return false;
        }

        if (IsConnectorElement(element))
        {
            return true;
        }

        return IsCouplingElement(element);
    }

    private static bool IsConnectorElement(Element element)
    {
        // Reads a text subcategory parameter on the fitting; a missing or blank value is not a
        // connector.
        string subCategoryId = element.LookupParameter("alleBex_SubCategoryId")?.AsString();
        if (string.IsNullOrWhiteSpace(subCategoryId))
        {
            return false;
        }

        // A case-insensitive substring match, so any value containing the word connector
        // qualifies.
        return subCategoryId.Trim().IndexOf("connector", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsCouplingElement(Element element)
    {
        return ElementClassification.IsCouplingElement(element, false);
    }

    private static IReadOnlyList<TerminalConduitInfo> GetTerminalConduits(Document document, IReadOnlyCollection<ElementId> groupElementIds)
    {
        // The set gives fast membership tests for neighbour checks across the group.
        HashSet<ElementId> groupIdSet = groupElementIds.ToHashSet();
        List<TerminalConduitInfo> terminalConduits = new();

        foreach (ElementId elementId in groupElementIds)
        {
            if (document.GetElement(elementId) is not Conduit conduit ||
                conduit.Location is not LocationCurve locationCurve ||
                locationCurve.Curve is not Line)
            {
                continue;
            }

            // A terminal conduit has a group neighbor on exactly one of its two connectors;
            // the other connector is its outer end.
            List<Connector> connectors = conduit.ConnectorManager?.Connectors?.Cast<Connector>().ToList()
                ?? new List<Connector>();
            // Only conduits with exactly two connectors can have one inner side and one outer
            // side.
            if (connectors.Count != 2)
            {
                continue;
            }

            bool headNeighbor = ConnectorHasGroupNeighbor(conduit.Id, connectors[0], groupIdSet);
            bool tailNeighbor = ConnectorHasGroupNeighbor(conduit.Id, connectors[1], groupIdSet);
            // A neighbour on both sides means a middle conduit, and none means an isolated one;
            // neither is an end.
            if (headNeighbor == tailNeighbor)
            {
                continue;
            }

            // The connector without a group neighbour is the outer end, and its origin is stored
            // for later distance matching.
            Connector terminalConnector = headNeighbor ? connectors[1] : connectors[0];
            terminalConduits.Add(new TerminalConduitInfo
            {
                ElementId = conduit.Id,
                OuterConnectorOrigin = terminalConnector.Origin,
            });
        }

        return terminalConduits;
    }

    /// <summary>
    /// True when the connector touches any other element of the group; links to the conduit itself
    /// are ignored.
    /// </summary>
    private static bool ConnectorHasGroupNeighbor(ElementId ownerId, Connector connector, HashSet<ElementId> groupIdSet)
    {
        foreach (object connectedObject in connector.AllRefs)
        {
            if (connectedObject is not Connector connectedConnector)
            {
                continue;
            }

            Element connectedElement = connectedConnector.Owner;
            if (connectedElement != null && connectedElement.Id != ownerId && groupIdSet.Contains(connectedElement.Id))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Breadth-first walk over conduit and conduit fittings from the picked ids. The result holds
    /// every id dequeued, so a picked id of another category is included but never expanded.
    /// </summary>
    private static IReadOnlyCollection<ElementId> ExpandConnectedSupportedElements(Document document, IEnumerable<ElementId> seedIds)
    {
        // Null and invalid ids are dropped before the walk starts.
        Queue<ElementId> pendingIds = new(seedIds.Where(id => id != null && id != ElementId.InvalidElementId));
        HashSet<ElementId> visitedIds = new();

        while (pendingIds.Count > 0)
        {
            ElementId currentId = pendingIds.Dequeue();
            // Add fails for an id seen before, which stops loops in closed networks.
            if (!visitedIds.Add(currentId))
            {
                continue;
            }

            Element currentElement = document.GetElement(currentId);
            // The id is already marked visited at this point, so it stays in the result even when
            // skipped.
            if (!IsSupportedElement(currentElement))
            {
                continue;
            }

            foreach (ElementId connectedId in GetConnectedSupportedNeighborIds(currentElement))
            {
                if (!visitedIds.Contains(connectedId))
                {
                    pendingIds.Enqueue(connectedId);
                }
            }
        }

        return visitedIds;
    }

    /// <summary>
    /// Lazily yields the ids of conduit and fittings joined to any connected connector of the
    /// element; nothing is yielded when the element has no connectors.
    /// </summary>
    private static IEnumerable<ElementId> GetConnectedSupportedNeighborIds(Element element)
    {
        ConnectorSet connectors = GetConnectors(element);
        if (connectors is null)
        {
            yield break;
        }

        foreach (Connector connector in connectors)
        {
            // Unconnected connectors are skipped before their references are read.
            if (!connector.IsConnected)
            {
                continue;
            }

            foreach (object connectedObject in connector.AllRefs)
            {
                if (connectedObject is not Connector connectedConnector)
                {
                    continue;
                }

                Element connectedElement = connectedConnector.Owner;
                if (connectedElement == null || connectedElement.Id == element.Id)
                {
                    continue;
                }

                if (!IsSupportedElement(connectedElement))
                {
                    continue;
                }

                yield return connectedElement.Id;
            }
        }
    }

    /// <summary>True when any element of the group is among the picked ids; Optimize Run uses it to keep only picked runs.</summary>
    internal static bool GroupContainsAnyPickedElement(IEnumerable<ElementId> groupElementIds, ISet<ElementId> pickedIds)
    {
        // An empty group or an empty picked set gives false.
        return groupElementIds.Any(pickedIds.Contains);
    }

    private static ConnectorSet GetConnectors(Element element)
    {
        return ConnectorUtility.GetConnectors(element);
    }

    private static bool IsSupportedElement(Element element)
    {
        long? categoryId = element?.Category?.Id.Value;
        // Only conduit and conduit fitting categories count; an element without a category fails
        // both tests.
        return categoryId == (long)BuiltInCategory.OST_Conduit
            || categoryId == (long)BuiltInCategory.OST_ConduitFitting;
    }

    /// <summary>
    /// Lets element picks accept only conduit, so fittings and other categories cannot be chosen as
    /// ends.
    /// </summary>
    private sealed class ConduitOnlySelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            return element?.Category?.Id.Value == (long)BuiltInCategory.OST_Conduit;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Returns false for every reference; only whole-element acceptance counts.
            return false;
        }
    }

    /// <summary>
    /// Identifies one end of a group: the conduit it belongs to and the position of that conduit's
    /// outer connector. Defaults are an invalid id and the origin.
    /// </summary>
    private sealed class TerminalConduitInfo
    {
        public ElementId ElementId { get; set; } = ElementId.InvalidElementId;
        public XYZ OuterConnectorOrigin { get; set; } = XYZ.Zero;
    }

    /// <summary>
    /// Accepts only conduit, and accepts every reference on it so point picks on the conduit
    /// succeed.
    /// </summary>
    private sealed class StraightEndSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element element)
        {
            return element?.Category?.Id.Value == (long)BuiltInCategory.OST_Conduit;
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return true;
        }
    }
}
