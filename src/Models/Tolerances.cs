/*
 * Keeps the reactive tolerance selection and the user's personalized tolerances, and persists
 * them. The selected tolerance comes either from a personalized or standard entry chosen by id or
 * rpm, or from a GOST tolerance built from the accuracy, rpm, unit type and coupling type.
 * Initialize must run first: it claims the singleton, builds the repository, loads saved state and
 * then ties Save to later atom changes.
 */
namespace Models {

  using System.Collections.Generic;
  using System.Linq;
  using APP.Geometry;
  using UniMob;
  using UnityEngine;

  /// <summary>
  /// Only the first instance to run Initialize becomes Instance; any later one destroys its own
  /// GameObject.
  /// </summary>
  [System.Serializable]
  public class Tolerances : UniMobModelMB, IReloadable {
    public static Tolerances Instance { get; private set; }

    // Дата-контейнер для сериализации
    private API.SaveSystem.PersistentMemoryRepository<TolerancesDto> _repository;

    [Atom] public ToleranceType SelectedToleranceType { get; set; } = ToleranceType.GOST;
    [Atom] public Dictionary<string, Tolerance> Personalized { get; private set; } = new();
    [Atom] public string SelectedToleranceId { get; set; } = "";
    [Atom] public ToleranceGOST.Accuracy SelectedAccuracyGOST { get; set; } = ToleranceGOST.Accuracy.Standard;

    /// <summary>
    /// GetValueOrDefault evaluates its fallback eagerly, so FindStandardTolerance runs even when a
    /// personalized entry matches. The rpm is truncated to int, so 1000.7 is looked up as 1000.
    /// </summary>
    [Computed]
    public Tolerance SelectedTolerance =>
      SelectedToleranceType == ToleranceType.Standard
        ? Personalized.GetValueOrDefault(SelectedToleranceId, FindStandardTolerance((int)MeasurementSetup.Instance.Rpm, SelectedToleranceId))
        : ToleranceGOST.CreateTolerance(
          SelectedAccuracyGOST,
          MeasurementSetup.Instance.Rpm,
          Settings.Instance.UnitType,
          Settings.Instance.CouplingType == CouplingType.SpacerShaft
        );

    public enum ToleranceType {
      Standard,
      GOST
    }

    /// <summary>
    /// The rpm ranges share their endpoints; with inclusive bounds and a first-match search, 1000
    /// rpm resolves to the 0-1000 row.
    /// </summary>
    public static Tolerance[] STANDARDS { get; } = {
      new("TelmeZa", 0, 0.26f, 0.2f, 0.13f, 0.1f, "0-1000", 0, 1000),
      new("TelmeZa", 0, 0.2f, 0.16f, 0.1f, 0.08f, "1000-2000", 1000, 2000),
      new("TelmeZa", 0, 0.14f, 0.14f, 0.07f, 0.07f, "2000-3000", 2000, 3000),
      new("TelmeZa", 0, 0.08f, 0.12f, 0.04f, 0.06f, "3000-4000", 3000, 4000),
      new("TelmeZa", 0, 0.06f, 0.1f, 0.03f, 0.05f, "4000-5000", 4000, 5000),
      new("TelmeZa", 0, 0.06f, 0.08f, 0.03f, 0.04f, "5000-6000", 5000, 6000),
    };

    /// <summary>
    /// ToDictionary throws on duplicate Ids, so every row of STANDARDS needs a distinct Id.
    /// </summary>
    public static Dictionary<string, Tolerance> STANDARDS_DICTIONARY { get; } = STANDARDS.ToDictionary(t => t.Id);

    /// <summary>
    /// Выбрать тип допуска 
    /// </summary>
    /// <param name="type">Тип допуска</param>
    public void SelectToleranceType(ToleranceType type) => SelectedToleranceType = type;

    /// <summary>
    /// Выбрать класс точности ГОСТа
    /// </summary>
    /// <param name="accuracy">Класс точности</param>
    public void SelectAccuracyGOST(ToleranceGOST.Accuracy accuracy) => SelectedAccuracyGOST = accuracy;

    /// <summary>
    /// Выбирает стандартный допуск по переданной строке
    /// </summary>
    /// <param name="id">Строка, обозначающая норму</param>
    public void SelectStandardTolerance(string id) {
      // Пропускаем несуществующий допуск
      if (Personalized.ContainsKey(id) || STANDARDS_DICTIONARY.ContainsKey(id)) SelectedToleranceId = id;
    }

    /// <summary>
    /// Добавляем персонализированный допуск в словарь.
    /// </summary>
    /// <param name="tolerance">Переданный допуск</param>
    public void Add(Tolerance tolerance) {
      // Indexing by Id replaces an existing tolerance with the same Id instead of throwing.
      Personalized[tolerance.Id] = tolerance;
      Personalized = new(Personalized); // Форсированное переприсваивание для триггера обновления модели
    }

    /// <summary>
    /// Удаляет ключ-значение с переданным ключом из словаря Персонализированных допусков.
    /// </summary>
    /// <param name="id">id удаляемого допуска</param>
    public void Remove(string id) {
      // Removing an absent id is a no-op, but the dictionary is still copied and reassigned.
      Personalized.Remove(id);
      Personalized = new(Personalized); // Форсированное переприсваивание для триггера обновления модели
    }

    public override void Initialize() {
      if (Instance != null && Instance != this) {
        Destroy(gameObject);
        return;
      }
      Instance = this;
      // Loading before the reaction is created means that when Save runs, it writes the loaded
      // values and not the field defaults.
      _repository = new(new(), ModelMode.Normal);
      LoadDataFromFile();
      Atom.Reaction(Lifetime, Save);
    }

    public override bool ClearAndReload() {
      // The reset keeps the current personalized tolerances but returns the selection to GOST,
      // Standard accuracy and no id. The reload then pushes that state back into the atoms.
      _repository.Clear(new() {
        Personalized = TolerancesToList(Personalized),
        SelectedToleranceId = "",
        SelectedAccuracyGOST = ToleranceGOST.Accuracy.Standard,
        SelectedToleranceType = ToleranceType.GOST,
      });
      LoadDataFromFile();
      return true;
    }

    public override void SetModelMode(ModelMode mode) {
      _repository.Mode = mode;
      // Demo mode drops only the selected id; the tolerance type and GOST accuracy stay as they
      // are.
      if (mode == ModelMode.Demo) SelectedToleranceId = "";
    }

    public void Reload() => LoadDataFromFile();

    public void Save() => _repository.Save(new() {
      Personalized = TolerancesToList(Personalized),
      SelectedToleranceId = SelectedToleranceId,
      SelectedAccuracyGOST = SelectedAccuracyGOST,
      SelectedToleranceType = SelectedToleranceType,
    });

    private void LoadDataFromFile() {
      TolerancesDto dto = _repository.Load(new());
      Personalized = TolerancesFromList(dto.Personalized);
      SelectedToleranceId = dto.SelectedToleranceId;
      SelectedAccuracyGOST = dto.SelectedAccuracyGOST;
      SelectedToleranceType = dto.SelectedToleranceType;
    }

    private List<Tolerance> TolerancesToList(Dictionary<string, Tolerance> dictionary) => new(dictionary.Values);

    /// <summary>
    /// Unlike ToDictionary, a later entry with a repeated Id overwrites the earlier one rather than
    /// throwing.
    /// </summary>
    private Dictionary<string, Tolerance> TolerancesFromList(List<Tolerance> list) {
      Dictionary<string, Tolerance> result = new();
      foreach (Tolerance tolerance in list) {
        result[tolerance.Id] = tolerance;
      }
      return result;
    }

    /// <summary>
    /// An id found in STANDARDS_DICTIONARY wins. Otherwise the first row whose inclusive range
    /// holds rpm is returned, and an id that matches no row is ignored. Any rpm outside every row,
    /// for example 7000 or a negative value, gets a tolerance built from the last row.
    /// </summary>
    private Tolerance FindStandardTolerance(int rpm, string id = "") {
      if (id != "" && STANDARDS_DICTIONARY.ContainsKey(id)) return STANDARDS_DICTIONARY[id];
      foreach (Tolerance tolerance in STANDARDS) {
        if (rpm >= tolerance.MinRpm && rpm <= tolerance.MaxRpm) {
          return tolerance;
        }
      }
      // Для более высоких оборотов "скольжение"
      Tolerance last = STANDARDS[^1];
      // The stored (raw) fissure: the new tolerance converts it on read, as every tolerance does.
      float fissure = last._acceptableFissure;
      float offset = last.AcceptableOffset;
      // The new tolerance keeps the last row's name, rpm, id and range. It passes the doubled
      // offset and fissure first and the unchanged ones after: offset 0.03 and fissure 0.04 give
      // 0.06, 0.08, 0.03, 0.04.
      return new(last.Name, last.Rpm, offset * 2, fissure * 2, offset, fissure, last.Id, last.MinRpm, last.MaxRpm);
    }
  }


  /// <summary>
  /// Дата-контейнер для сериализации.
  /// Содержит в себе только сигнатуры полей.
  /// </summary>
  [System.Serializable]
  public class TolerancesDto : API.IPersistentMemoryDto {
    /// <summary>
    /// The field defaults match the atoms' initial values, so a fresh DTO stands for an unselected
    /// GOST state.
    /// </summary>
    public List<Tolerance> Personalized = new();
    public string SelectedToleranceId = "";
    public ToleranceGOST.Accuracy SelectedAccuracyGOST = ToleranceGOST.Accuracy.Standard;
    public Tolerances.ToleranceType SelectedToleranceType = Tolerances.ToleranceType.GOST;
  }

}
