/*
 * Wraps the static SaveSystem for one DTO type. The save file is chosen from the runtime type of
 * the sample dto given to the constructor. In Demo mode all disk access is skipped, and Load
 * simply returns the base value.
 */
using System;
using API.SaveSystem;
using Cysharp.Threading.Tasks;
using Libraries;

using Settings = Models.SettingsDto;
using Setup = Models.SetupDto;
using Models;

namespace API.SaveSystem
{
    public struct PersistentMemoryRepository<T> where T : IPersistentMemoryDto, new()
    {
        private string _saveFileName;
        /// <summary>
        /// A repository copy carries its own Mode, because this is a struct; setting Mode on a copy
        /// leaves the original unchanged.
        /// </summary>
        public ModelMode Mode { get; set; }

        private readonly bool IsDemo => Mode == ModelMode.Demo;

        public PersistentMemoryRepository(T dto, ModelMode mode = ModelMode.Normal)
        {
            _saveFileName = GetSaveFileName(dto);
            Mode = mode;
        }

        /// <summary>
        /// Throws for any DTO type not listed, so each new persisted type needs its own entry here.
        /// </summary>
        private static string GetSaveFileName(T dto) => dto switch
        {
            Setup => "measurement_setup",
            Settings => "settings",
            TolerancesDto => "tolerance",
            PreAlignmentDto => "soft_foot",
            ResultMeasurementsDto => "results",
            LicenseDto => "licenses",
            _ => throw new Exception("Save repository exception")
        };

        public T Load(T baseValue)
        {
            if(IsDemo)
                return baseValue;
            
            SaveSystem.Initialize();
            // When no file exists yet, the base value is written so that later loads find it.
            if (SaveSystem.Load<T>(_saveFileName).TryPick(out var value))
                return value;

            Save(baseValue);
            return baseValue;
        }

        public void Save(T setup)
        {
            if(IsDemo)
                return;
            
            SaveSystem.Save(setup, _saveFileName);
        }

        public async UniTask SaveAsync(T setup)
        {
            if(IsDemo)
                return;
            
            await SaveSystem.SaveAsync(setup, _saveFileName);
        }

        /// <summary>
        /// Overwrites the stored file with a default-constructed T.
        /// </summary>
        public void Clear()
        {
            Save(new T());
        }

        public void Clear(T value)
        {
            Save(value);
        }
    }
}
