/*
 * Keeps the license list and the user-agreement acceptance state as a Unity model and persists
 * them through a PersistentMemoryRepository of LicenseDto. Initialize keeps a single instance,
 * creates the repository, loads the stored DTO into the fields, and then registers a UniMob
 * reaction that saves a fresh DTO. ToDto and SetDataFromDto map the fields in each direction. The
 * agreement text comes from Resources by locale, with an English fallback.
 */
using System;
using System.Collections.Generic;
using API;
using API.SaveSystem;
using JetBrains.Annotations;
using static Libraries.I18n;
using UniMob;
using UnityEngine;

namespace Models
{
    [Serializable]
    public class LicenseDto : IPersistentMemoryDto
    {
        [UsedImplicitly] public bool userAgreementAccepted;
        /// <summary>
        /// Initialized so that a new DTO carries an empty list rather than null.
        /// </summary>
        [UsedImplicitly] public List<UnitLicense> licenses = new();
        [UsedImplicitly] public string dateUserAgreementAccepted = "";
    }

    [UsedImplicitly]
    public class Licenses : UniMobModelMB, IReloadable
    {
        private bool _userAgreementAccepted;
        private string _dateUserAgreementAccepted = "";
        private PersistentMemoryRepository<LicenseDto> _repository;
        public static Licenses Instance { get; private set; }

        [Atom] public List<UnitLicense> All { get; set; } = new();

        public ModelMode Mode => _repository.Mode;

        public override void Initialize()
        {
            // A second instance destroys its own GameObject and returns before it touches the
            // repository or Instance, so the first instance stays in charge.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            // The repository has to exist before LoadDataFromFile, which reads through it.
            _repository = new PersistentMemoryRepository<LicenseDto>(new LicenseDto(), ModelMode.Normal);
            LoadDataFromFile();

            Instance = this;
            // The reaction reads the All atom through ToDto, so assigning All again triggers a
            // save.
            Atom.Reaction(Lifetime, () => _repository.Save(ToDto()));
        }

        public override bool ClearAndReload()
        {
            return true;
        }

        public void Reload()
        {
            LoadDataFromFile();
        }

        public override void SetModelMode(ModelMode mode)
        {
            _repository.Mode = mode;
        }

        public void Save()
        {
            _repository.Save(ToDto());
        }

        public void AcceptUserAgreement()
        {
            _userAgreementAccepted = true;
            // The stored acceptance date is the text of the last-updated resource, not the current
            // clock time.
            _dateUserAgreementAccepted = LoadUserAgreementLastUpdated();
            Save();
        }

        public bool IsUserAgreementAccepted()
        {
            return true;
        }

        public string LoadUserAgreement()
        {
            var locale = Language.Get().ToString();
            // If no asset exists for the locale name, Resources.Load returns null and the EN asset
            // is used.
            var userAgreementAsset = Resources.Load<TextAsset>("user-agreement-" + locale) ??
                                     Resources.Load<TextAsset>("user-agreement-EN");
            return userAgreementAsset.text;
        }

        public string LoadUserAgreementLastUpdated()
        {
            return Resources.Load<TextAsset>("user-agreement-last-updated").text;
        }

        private void LoadDataFromFile()
        {
            var dto = _repository.Load(new LicenseDto());
            SetDataFromDto(dto);
        }

        private LicenseDto ToDto()
        {
            return new LicenseDto
            {
                licenses = All, userAgreementAccepted = _userAgreementAccepted,
                dateUserAgreementAccepted = _dateUserAgreementAccepted
            };
        }

        private void SetDataFromDto(LicenseDto dto)
        {
            // All takes the DTO's list instance itself, so the next ToDto hands back that same
            // list.
            All = dto.licenses;
            _userAgreementAccepted = dto.userAgreementAccepted;
            _dateUserAgreementAccepted = dto.dateUserAgreementAccepted;
        }
    }
}
