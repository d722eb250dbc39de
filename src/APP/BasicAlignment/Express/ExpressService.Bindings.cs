using Models;
using UniMob;

namespace APP.BasicAlignment.Express
{
    public sealed partial class ExpressService
    {
        /// <summary>
        /// Follows the results and the loading state: the end-of-express controls and the pinned
        /// sidebar buttons are updated from them until Disable runs the cleanups.
        /// </summary>
        private void BindModels()
        {
            var results = ResultsMeasurement.Instance;
            var measurement = Measurement.Instance;

            var reaction = Atom.Reaction(
                measurement.Lifetime,
                () => (results.NumberOfAllResults, measurement.IsLoading, results.SelectedResult.HasValue,
                    results.PrimaryResults.Count > 0),
                state =>
                {
                    UpdateCompletionControls(state.Item1, state.Item2);
                    UpdateSidebarButtons(state.Item2, state.Item3, state.Item4);
                },
                fireImmediately: true);

            _cleanupActions.Add(reaction.Deactivate);
        }
    }
}
