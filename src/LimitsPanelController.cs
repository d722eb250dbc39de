/*
 * UIController whose Initialize has an empty body, so it sets up nothing.
 */
using Cysharp.Threading.Tasks;
using Models;
using UI.Widgets;
using UnityEngine.UIElements;

public class LimitsPanelController : UIController
{
    public override void Initialize()
    {
    }
}
