using System;
using UniMob;

namespace Libraries
{
    /// <summary>
    /// MobX-style reactions over UniMob that need no outside lifetime: each one owns its lifetime
    /// and the returned action stops it.
    /// </summary>
    public static class MobX
    {
        /// <summary>
        /// Runs data now and whenever what it reads changes; after each later run, effect runs.
        /// </summary>
        public static Action Reaction(Action data, Action effect)
        {
            var lifetimeController = new LifetimeController();
            var isFirstRun = true;
            var reaction = Atom.Reaction(lifetimeController.Lifetime, () =>
            {
                data();
                if (isFirstRun)
                {
                    isFirstRun = false;
                    return;
                }

                effect();
            });

            return () =>
            {
                reaction.Deactivate();
                lifetimeController.Dispose();
            };
        }

        /// <summary>
        /// Runs effect with data's value whenever that value changes (not at creation).
        /// </summary>
        public static Action Reaction<T>(Func<T> data, Action<T> effect)
        {
            var lifetimeController = new LifetimeController();
            var reaction = Atom.Reaction(lifetimeController.Lifetime, data, effect);

            return () =>
            {
                reaction.Deactivate();
                lifetimeController.Dispose();
            };
        }
    }
}
