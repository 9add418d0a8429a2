/*
 * Maps talent-tab ids to their owning class id and display name through one static read-only
 * dictionary. It answers lookups by tab id, by class, or by an id that may be either a tab or a
 * specialization. Unknown ids give 0 or an empty string rather than throwing. ClassOfTabOrSpec
 * checks the tab table first, so an id present in both tables resolves through its tab entry.
 */
namespace EvdaNix.Api.Application.Constants;

public static class WowTalentTabs
{
    public sealed record TalentTabInfo(int Id, int ClassId, string Name);

    /// <summary>
    /// Indexer-style initialisers overwrite rather than throw, so a repeated key silently keeps the
    /// last entry; each key must equal its record's Id for the lookups to agree.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, TalentTabInfo> Tabs = new Dictionary<int, TalentTabInfo>
    {
        [161] = new(161, 1, "Arms"),
        [164] = new(164, 1, "Fury"),
        [163] = new(163, 1, "Protection"),
        [382] = new(382, 2, "Holy"),
        [383] = new(383, 2, "Protection"),
        [381] = new(381, 2, "Retribution"),
        [361] = new(361, 3, "Beast Mastery"),
        [363] = new(363, 3, "Marksmanship"),
        [362] = new(362, 3, "Survival"),
        [182] = new(182, 4, "Assassination"),
        [181] = new(181, 4, "Combat"),
        [183] = new(183, 4, "Subtlety"),
        [201] = new(201, 5, "Discipline"),
        [202] = new(202, 5, "Holy"),
        [203] = new(203, 5, "Shadow"),
        [398] = new(398, 6, "Blood"),
        [399] = new(399, 6, "Frost"),
        [400] = new(400, 6, "Unholy"),
        [261] = new(261, 7, "Elemental"),
        [263] = new(263, 7, "Enhancement"),
        [262] = new(262, 7, "Restoration"),
        [81] = new(81, 8, "Arcane"),
        [41] = new(41, 8, "Fire"),
        [61] = new(61, 8, "Frost"),
        [302] = new(302, 9, "Affliction"),
        [303] = new(303, 9, "Demonology"),
        [301] = new(301, 9, "Destruction"),
        [268] = new(268, 10, "Brewmaster"),
        [270] = new(270, 10, "Mistweaver"),
        [269] = new(269, 10, "Windwalker"),
        [283] = new(283, 11, "Balance"),
        [281] = new(281, 11, "Feral Combat"),
        [282] = new(282, 11, "Restoration"),
    };

    public static int ClassOfTab(int tabId) => Tabs.TryGetValue(tabId, out var tab) ? tab.ClassId : 0;
    public static string TabName(int tabId) => Tabs.TryGetValue(tabId, out var tab) ? tab.Name : string.Empty;
    /// <summary>
    /// Sorted by tab id, not dictionary order: class 1 yields 161 Arms, 163 Protection, 164 Fury.
    /// An unknown class yields an empty sequence.
    /// </summary>
    public static IEnumerable<TalentTabInfo> TabsForClass(int classId) =>
        Tabs.Values.Where(t => t.ClassId == classId).OrderBy(t => t.Id);

    /// <summary>
    /// Resolves either a talent-tab id or a specialization id
    /// to the owning class id. Returns 0 when unknown.
    /// </summary>
    public static int ClassOfTabOrSpec(int tabOrSpecId)
    {
        if (Tabs.TryGetValue(tabOrSpecId, out var tab))
            return tab.ClassId;
        // Falls back to the specialization table only when the tab table misses.
        return WowStaticReference.Specializations.TryGetValue(tabOrSpecId, out var spec) ? spec.ClassId : 0;
    }
}
