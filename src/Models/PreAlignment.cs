/*
 * Keeps the single live copy of the pre-alignment data, soft foot and shaft runout, and persists
 * it through a repository. Initialize wires both parts so that every change saves the whole state
 * asynchronously, then loads saved data into them. Demo mode empties both parts in memory.
 */
using API.SaveSystem;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Models
{
    public class PreAlignment : UniMobModelMB, IReloadable
    {
        private PersistentMemoryRepository<PreAlignmentDto> _repository;

        public SoftFoot SoftFoot { get; private set; }
        public ShaftRunout ShaftRunout { get; private set; }

        public static PreAlignment Instance { get; private set; }

        public override void Initialize()
        {
            // A second instance destroys itself before creating any parts, which is why OnDestroy
            // checks them for null.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            SoftFoot = new();
            ShaftRunout = new();

            // Subscribed before the first load; ShaftRunout's loading path raises no event, so
            // loading does not save its data back.
            SoftFoot.OnChanged += Save;
            ShaftRunout.OnResultChanged += Save;

            _repository = new(new PreAlignmentDto(), ModelMode.Normal);
            LoadDataFromFile();
        }

        /// <summary>
        /// Clears the repository and reloads, so both parts take whatever Load returns from the
        /// emptied store.
        /// </summary>
        public override bool ClearAndReload()
        {
            _repository.Clear();
            LoadDataFromFile();

            return true;
        }

        public override void SetModelMode(ModelMode mode)
        {
            _repository.Mode = mode;
            // Reset does not raise OnResultChanged, so clearing the runout here triggers no save.
            if (mode == ModelMode.Demo)
            {
                SoftFoot.ApplyPersistentData(null);
                ShaftRunout.Reset();
            }
        }

        public void Reload()
        {
            LoadDataFromFile();
        }

        private void LoadDataFromFile()
        {
            PreAlignmentDto dto = _repository.Load(new PreAlignmentDto());

            SoftFoot.ApplyPersistentData(dto.Feet);
            ShaftRunout.ApplyPersistentData(dto.ShaftRunoutPositions, dto.ShaftRunoutMeasuredMask);
        }

        private PreAlignmentDto ToDto()
        {
            return new PreAlignmentDto
            {
                Feet = SoftFoot.ToPersistentData(),
                ShaftRunoutPositions = ShaftRunout.ToPersistentData(),
                ShaftRunoutMeasuredMask = ShaftRunout.ToMeasuredPositionsMask()
            };
        }

        private void Save()
        {
            // Fire-and-forget: the caller does not wait for the save to complete.
            _repository.SaveAsync(ToDto()).Forget();
        }

        protected override void OnDestroy()
        {
            if (SoftFoot != null)
                SoftFoot.OnChanged -= Save;

            if (ShaftRunout != null)
                ShaftRunout.OnResultChanged -= Save;

            // Clears the static reference only when it points at this object, so a destroyed
            // duplicate leaves the live instance in place.
            if (Instance == this)
                Instance = null;

            base.OnDestroy();
        }
    }
}
