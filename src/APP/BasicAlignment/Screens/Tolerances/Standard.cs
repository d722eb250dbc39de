/*
 * Shows a scrollable list of tolerance cards that merges user tolerances with the built-in
 * STANDARDS, plus an add button that opens the tolerance input dialog. On attach it binds three
 * UniMob reactions, for units, for the personalized set with the RPM, and for the selected id.
 * Their Deactivate actions are kept and run on detach. A personalized or RPM change rebuilds every
 * card, a unit change rewrites the existing cards in place, and a selection change only moves the
 * selected mark. Card clicks select through the model, and removal waits for a confirmation modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Libraries;
using Models;
using UI.Elements;
using UnityEngine;
using UnityEngine.UIElements;

namespace APP.BasicAlignment.Screens.Tolerances
{
    [UxmlElement]
    public partial class Standard : VisualElement
    {
        const string StyleResource = "Standard";
        readonly ScrollView _list;
        readonly FlatButton _addButton;
        /// <summary>
        /// Cards keyed by tolerance id and refilled on each rebuild; with a duplicate id the later
        /// card replaces the earlier entry here while both stay in the list.
        /// </summary>
        readonly Dictionary<string, StandardToleranceCard> _cards = new Dictionary<string, StandardToleranceCard>();
        /// <summary>
        /// Deactivate delegates of the reactions bound in OnAttach, invoked and cleared in
        /// OnDetach.
        /// </summary>
        readonly List<Action> _unbinders = new List<Action>();
        StandardToleranceCard _selectedCard;
        ToleranceInputDialogController _dialogController;
        string _offsetUnits;
        string _fissureUnits;
        /// <summary>
        /// Stops a second attach without a detach in between from binding the reactions twice.
        /// </summary>
        bool _isBound;

        static class USS
        {
            public const string Root = "standard";
            public const string List = "standard__list";
            public const string GradientFadeOut = "gradient-fade-out";
            public const string AddButton = "standard__add-button";
            public const string Disabled = "standard--disabled";
        }

        public Standard()
        {
            styleSheets.Add(Resources.Load<StyleSheet>("FlatButton"));
            styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));

            AddToClassList(USS.Root);
            usageHints = UsageHints.GroupTransform;

            _list = new ScrollView(ScrollViewMode.Vertical);
            _list.AddToClassList(USS.List);
            Add(_list);

            VisualElement gradientFadeOut = new VisualElement();
            gradientFadeOut.AddToClassList(USS.GradientFadeOut);
            Add(gradientFadeOut);

            _addButton = new FlatButton(null, OnAddToleranceClicked, true, FlatButton.Color.Gray, "", "buttons/plus-icon");
            _addButton.AddToClassList(USS.AddButton);
            Add(_addButton);

            RegisterCallback<AttachToPanelEvent>(OnAttach);
            RegisterCallback<DetachFromPanelEvent>(OnDetach);
        }

        /// <summary>
        /// Binds the list to the model once per attach: the units, the personalized tolerances
        /// (with the RPM) and the selection. OnDetach undoes it.
        /// </summary>
        void OnAttach(AttachToPanelEvent evt)
        {
            if (_isBound)
            {
                return;
            }

            _isBound = true;
            Models.Tolerances tolerances = Models.Tolerances.Instance;

            // Registered first with fireImmediately, so _offsetUnits and _fissureUnits are set
            // before the next reaction builds cards with them.
            _unbinders.Add(UniMob.Atom.Reaction(tolerances.Lifetime, () => Settings.Instance.UnitType,
                units => UpdateUnits(MeasurementSetup.Instance.FormatUnits(), MeasurementSetup.Instance.FormatFissureUnits(units)),
                fireImmediately: true).Deactivate);
            // The RPM is in the tracked tuple only so that an RPM change also triggers a full
            // rebuild; OnPersonalizedChanged ignores it.
            _unbinders.Add(UniMob.Atom.Reaction(tolerances.Lifetime, () => (tolerances.Personalized.Values, MeasurementSetup.Instance.Rpm),
                OnPersonalizedChanged, fireImmediately: true).Deactivate);
            // Tracks only the id, then reads the current SelectedTolerance when the id changes.
            _unbinders.Add(UniMob.Atom.Reaction(tolerances.Lifetime, () => tolerances.SelectedTolerance?.Id,
                _ => OnSelectedToleranceChanged(tolerances.SelectedTolerance), fireImmediately: true).Deactivate);
        }

        /// <summary>
        /// Undoes OnAttach and resets the selection and the disabled class, so a later attach binds
        /// again from a clean state.
        /// </summary>
        void OnDetach(DetachFromPanelEvent evt)
        {
            foreach (Action unbind in _unbinders)
            {
                unbind?.Invoke();
            }
            
            _unbinders.Clear();
            _selectedCard = null;
            EnableInClassList(USS.Disabled, false);
            _isBound = false;
        }

        void UpdateData(IEnumerable<Tolerance> personalizedSource)
        {
            // A null source is treated as no personalized tolerances.
            List<Tolerance> personalizedTolerances = personalizedSource?.ToList() ?? new List<Tolerance>();
            Tolerance selected = Models.Tolerances.Instance.SelectedTolerance;
            string selectedId = selected?.Id ?? string.Empty;

            _cards.Clear();
            _list.Clear();

            // The selected tolerance sorts first (key 0), then personalized ones (1), then
            // standards (2), each group by MinRpm and then Name. For example, a selected standard
            // with MinRpm 3000 comes before a personalized one with MinRpm 0.
            IOrderedEnumerable<Tolerance> orderedTolerances = personalizedTolerances
                .Concat(Models.Tolerances.STANDARDS)
                .OrderBy(t => t.Id == selectedId ? 0 : (Models.Tolerances.STANDARDS_DICTIONARY.ContainsKey(t.Id) ? 2 : 1))
                .ThenBy(t => t.MinRpm)
                .ThenBy(t => t.Name);

            foreach (Tolerance tolerance in orderedTolerances)
            {
                // Any id absent from STANDARDS_DICTIONARY counts as personalized, which lets the
                // card offer removal.
                bool isPersonalized = !Models.Tolerances.STANDARDS_DICTIONARY.ContainsKey(tolerance.Id);
                StandardToleranceCard card = new StandardToleranceCard(tolerance, isPersonalized, _offsetUnits, _fissureUnits, OnCardSelected, OnCardRemoveRequested);
                _cards[tolerance.Id] = card;
                _list.Add(card);
            }

            // The rebuild discarded the old cards, so the selection is reapplied to the new card
            // with the same id.
            UpdateSelection(selectedId);
        }

        /// <summary>
        /// Clears the previous mark first. A null, empty or unknown id leaves no card selected.
        /// </summary>
        void UpdateSelection(string toleranceId)
        {
            _selectedCard?.SetSelected(false);
            _selectedCard = null;

            if (string.IsNullOrEmpty(toleranceId))
            {
                return;
            }

            if (_cards.TryGetValue(toleranceId, out StandardToleranceCard card))
            {
                card.SetSelected(true);
                _selectedCard = card;
            }
        }
        
        /// <summary>
        /// Stores the units for cards built later and rewrites the current cards in place instead
        /// of rebuilding the list.
        /// </summary>
        void UpdateUnits(string offsetUnits, string fissureUnits)
        {
            _offsetUnits = offsetUnits;
            _fissureUnits = fissureUnits;
            
            foreach (StandardToleranceCard card in _cards.Values)
            {
                card.SetContent(card.Tolerance, offsetUnits, fissureUnits);
            }
        }

        void OnCardSelected(Tolerance tolerance)
        {
            if (tolerance == null)
            {
                return;
            }
            
            Models.Tolerances.Instance.SelectStandardTolerance(tolerance.Id);
        }

        /// <summary>
        /// Needs the panel's visual tree to host the modal; without it, or with a null tolerance,
        /// nothing happens. The model removes the tolerance only after the user confirms.
        /// </summary>
        async void OnCardRemoveRequested(Tolerance tolerance)
        {
            if (tolerance == null || panel?.visualTree == null)
            {
                return;
            }

            bool removeConfirmed = await ModalConfirm.Show(
                panel.visualTree,
                I18n.Current.tolerances.DeleteToleranceModalMsg,
                new ModalConfirm.ButtonData(I18n.Current.common.DeleteBtn, FlatButton.Color.Red),
                new ModalConfirm.ButtonData(I18n.Current.common.CancelBtn, FlatButton.Color.Gray),
                "common/delete-basket-icon");

            if (removeConfirmed)
            {
                Models.Tolerances.Instance.Remove(tolerance.Id);
            }
        }

        void OnAddToleranceClicked()
        {
            // The dialog controller singleton is fetched lazily on the first click and reused
            // afterwards.
            _dialogController ??= ToleranceInputDialogController.Instance;
            _dialogController?.Show();
        }

        void OnPersonalizedChanged((Dictionary<string, Tolerance>.ValueCollection, float) data)
        {
            UpdateData(data.Item1);
        }

        void OnSelectedToleranceChanged(Tolerance tolerance)
        {
            UpdateSelection(tolerance?.Id);
        }
    }
}
