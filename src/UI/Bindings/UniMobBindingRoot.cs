/*
 * Marks a UXML subtree as bound to the model registered under its model attribute. On attach it
 * looks the model up in UniMobModelRegistry and binds the subtree with UniMobBinder. On detach it
 * runs every unbinder and forgets the model, so a later attach binds afresh.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UIElements;
using UniMob;

namespace UI.Bindings
{
    [UxmlElement]
    public partial class UniMobBindingRoot : VisualElement
    {
        private ILifetimeScope _model;
        private readonly List<Action> _unbinders = new();
        private IVisualElementScheduledItem _bindSchedule;

        [UxmlAttribute("model")]
        public string ModelKey { get; set; }

        public UniMobBindingRoot()
        {
            RegisterCallback<AttachToPanelEvent>(_ => TryBind());
            RegisterCallback<DetachFromPanelEvent>(_ => Unbind());
        }

        private void TryBind()
        {
            if (_model != null)
            {
                return;
            }

            if (!UniMobModelRegistry.TryGetForElement(this, ModelKey, out _model))
            {
                // Until a model is registered, the lookup is retried every 100 ms. The ??= keeps a
                // single schedule across retries.
                _bindSchedule ??= schedule.Execute(TryBind).Every(100);
                return;
            }

            _bindSchedule?.Pause();
            _bindSchedule = null;

            UniMobBinder.BindTree(this, _model, _unbinders);
        }

        private void Unbind()
        {
            _bindSchedule?.Pause();
            _bindSchedule = null;

            foreach (var unbind in _unbinders)
            {
                unbind?.Invoke();
            }

            _unbinders.Clear();
            _model = null;
        }
    }
}
