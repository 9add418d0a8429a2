/*
 * The body shared by the five expansion providers: loads one schema bundle when constructed and
 * answers the lookups from in-memory tables keyed by each record's id.
 *
 * Files are read from <EvdaNix:Dbc:RootPath>/<slug> (tbc, wotlk, cata, mop, legion); a relative
 * RootPath is taken from the working directory, which is src/ under `dotnet run`. A file whose
 * schema is not Required may be missing or unreadable and is skipped. A required one is logged as
 * an error; with FailFastOnMissing the load stops there and IsLoaded stays false (the provider is
 * still registered, so diagnostics list it), without it the rest loads and that file's lookups
 * find nothing.
 */
using Microsoft.Extensions.Options;
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Dbc.Records;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Infrastructure.Dbc.Engine;

namespace EvdaNix.Api.Infrastructure.Dbc.Providers;

public abstract class DbcProviderBase : IDbcProvider
{
    private readonly Dictionary<int, ItemRecord> _items;
    private readonly Dictionary<int, SpellRecord> _spells;
    private readonly Dictionary<int, MapRecord> _maps;
    private readonly Dictionary<int, AreaRecord> _areas;
    private readonly Dictionary<int, AchievementRecord> _achievements;
    private readonly Dictionary<int, FactionRecord> _factions;
    private readonly Dictionary<int, ItemEnchantmentRecord> _enchantments;
    private readonly Dictionary<int, ItemSetRecord> _itemSets;
    private readonly Dictionary<int, ItemDisplayInfoRecord> _itemDisplays;
    private readonly Dictionary<int, SpellIconRecord> _spellIcons;
    private readonly Dictionary<int, CharTitleRecord> _titlesByMask;

    protected DbcProviderBase(
        ExpansionKind expansion, IDbcSchema[] schemas, IOptions<EvdaNixOptions> options, ILogger log)
    {
        Expansion = expansion;
        RequiredFiles = schemas.Where(s => s.Required).Select(s => s.FileName).ToArray();

        var rows = new List<object>();
        IsLoaded = Load(schemas, options.Value.Dbc, rows, log);

        _items = Index<ItemRecord>(rows, r => r.Entry);
        _spells = Index<SpellRecord>(rows, r => r.Id);
        _maps = Index<MapRecord>(rows, r => r.Id);
        _areas = Index<AreaRecord>(rows, r => r.Id);
        _achievements = Index<AchievementRecord>(rows, r => r.Id);
        _factions = Index<FactionRecord>(rows, r => r.Id);
        _enchantments = Index<ItemEnchantmentRecord>(rows, r => r.Id);
        _itemSets = Index<ItemSetRecord>(rows, r => r.Id);
        _itemDisplays = Index<ItemDisplayInfoRecord>(rows, r => r.Id);
        _spellIcons = Index<SpellIconRecord>(rows, r => r.Id);
        _titlesByMask = Index<CharTitleRecord>(rows, r => r.MaskId);
        AllTalents = Index<TalentRecord>(rows, r => r.Id);
    }

    public ExpansionKind Expansion { get; }
    public bool IsLoaded { get; }
    public IReadOnlyList<string> RequiredFiles { get; }
    public IReadOnlyDictionary<int, TalentRecord> AllTalents { get; }

    public ItemRecord? GetItem(int entry) => _items.GetValueOrDefault(entry);
    public SpellRecord? GetSpell(int id) => _spells.GetValueOrDefault(id);
    public MapRecord? GetMap(int id) => _maps.GetValueOrDefault(id);
    public AreaRecord? GetArea(int id) => _areas.GetValueOrDefault(id);
    public AchievementRecord? GetAchievement(int id) => _achievements.GetValueOrDefault(id);
    public FactionRecord? GetFaction(int id) => _factions.GetValueOrDefault(id);
    public ItemEnchantmentRecord? GetItemEnchantment(int id) => _enchantments.GetValueOrDefault(id);
    public ItemSetRecord? GetItemSet(int id) => _itemSets.GetValueOrDefault(id);
    public ItemDisplayInfoRecord? GetItemDisplay(int id) => _itemDisplays.GetValueOrDefault(id);
    public TalentRecord? GetTalent(int id) => AllTalents.GetValueOrDefault(id);
    public CharTitleRecord? GetCharTitleByMask(int maskId) => _titlesByMask.GetValueOrDefault(maskId);

    public string ResolveSpellIconName(int spellId)
        => GetSpell(spellId) is { SpellIconId: > 0 } spell && _spellIcons.TryGetValue(spell.SpellIconId, out var icon)
            ? icon.IconName : string.Empty;

    private bool Load(IDbcSchema[] schemas, DbcOptions dbc, List<object> rows, ILogger log)
    {
        var folder = Path.Combine(Path.GetFullPath(dbc.RootPath), Expansion.ToUrlSlug());
        foreach (var schema in schemas)
        {
            var path = Path.Combine(folder, schema.FileName);
            string problem;
            try
            {
                if (File.Exists(path))
                {
                    rows.AddRange(DbcReader.Read(path).Select(schema.Project));
                    continue;
                }
                problem = "missing";
            }
            catch (InvalidDataException ex)
            {
                problem = ex.Message;
            }

            if (!schema.Required)
            {
                log.LogInformation("{Expansion}: optional client data file {Path} skipped ({Problem}).", Expansion, path, problem);
                continue;
            }
            log.LogError("{Expansion}: required client data file {Path}: {Problem}.", Expansion, path, problem);
            if (dbc.FailFastOnMissing) return false;
        }

        log.LogInformation("{Expansion}: client data loaded from {Folder}, {Rows} rows.", Expansion, folder, rows.Count);
        return true;
    }

    private static Dictionary<int, T> Index<T>(List<object> rows, Func<T, int> key)
    {
        var map = new Dictionary<int, T>();
        foreach (var row in rows.OfType<T>()) map[key(row)] = row;
        return map;
    }
}
