/*
 * Builds a row of star elements whose look comes from USS classes in a stylesheet loaded by name
 * from Resources. The constructor creates the stars once, and the other methods only add or remove
 * the active class on that fixed array.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Elements
{
	public class AccuracyStars : VisualElement
	{
		private const string StyleResource = "AccuracyStars";

        private VisualElement[] _stars;

		/// <summary>
		/// An activeStars value above starsCount fills every star, and zero or less fills none. The
		/// outline class is set per star here and is never changed afterwards.
		/// </summary>
		public AccuracyStars(int starsCount, int activeStars = 0, AccuracyStars.Type type = Type.Filled)
		{
			styleSheets.Add(Resources.Load<StyleSheet>(StyleResource));
            AddToClassList(USS.Root);
            
            _stars = new VisualElement[starsCount];

            for (int i = 0; i < starsCount; i++)
            {
                var star = new VisualElement();
                star.AddToClassList(USS.Star);

                if (i < activeStars)
                {
                    star.AddToClassList(USS.StarActive);
                }

                if (type == Type.Outline)
                {
	                star.AddToClassList(USS.StarOutline);
                }
                
                Add(star);
                _stars[i] = star;
            }
        }
		
		/// <summary>
		/// Marks the first activeStars stars active and clears the rest: with 5 stars and
		/// activeStars 3, indices 0 to 2 are active and 3 and 4 are cleared.
		/// </summary>
		public void SetActiveStars(int activeStars)
        {
            for (int i = 0; i < _stars.Length; i++)
            {
                if (i < activeStars)
                    _stars[i].AddToClassList(USS.StarActive);
                else
                    _stars[i].RemoveFromClassList(USS.StarActive);
            }
        }

        public void FilledAll()
        {
	        foreach (var star in _stars)
	        {
		        star.AddToClassList(USS.StarActive);
	        }
        }
        
        public void UnFilledAll()
        {
	        foreach (var star in _stars)
	        {
		        star.RemoveFromClassList(USS.StarActive);
	        }
        }

        public enum Type
        {
	        Filled,
	        Outline
        }

		private static class USS
        {
	        public const string Root = "accuracy-stars";
	        public const string Star = "accuracy-star";
	        public const string StarActive = "accuracy-star--active";
	        public const string StarOutline = "accuracy-star--outline";
        }

	}
}
