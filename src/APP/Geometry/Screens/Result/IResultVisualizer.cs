/*
 * Contract for a result view. Each implementation reports its type, is initialized with a
 * ResultVisualizer, and gets a 2D float grid plus maxDz. Show and Hide return UniTaskVoid, so
 * callers cannot await them.
 */
using Cysharp.Threading.Tasks;

namespace APP.Geometry.Screens.Result
{
    public interface IResultVisualizer
    {
        ResultVisualizerType Type { get; }
        void Initialize(ResultVisualizer resultVisualizer);
        UniTaskVoid Show();
        UniTaskVoid Hide();
        void Apply(float[,] data, float maxDz);
    }
}
