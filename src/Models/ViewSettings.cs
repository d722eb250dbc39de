/*
 * A singleton that flips the view. Awake collects every RotationAround, inactive ones included,
 * and each toggle starts their turns one frame apart. The button stays disabled until 900 ms after
 * the last start, so TurnAroundButton must be assigned before toggling.
 */
namespace Models {
  using Cysharp.Threading.Tasks;
  using UnityEngine;

  public class ViewSettings : MonoBehaviour {
    public static ViewSettings Instance { get; private set; } = null;
    public ActionButton TurnAroundButton { get; set; }
    public bool IsTurnedAround => _isTurnedAround;

    public abstract class RotationAround : MonoBehaviour {
      public abstract UniTask TurnAround(bool isTurnedAround);
    }

    private RotationAround[] _rotatables;
    private bool _isTurnedAround = false;

    void Awake() {
      if (Instance != null && Instance != this) {
        Destroy(gameObject);
        return;
      }
      Instance = this;
      _rotatables = FindObjectsByType<RotationAround>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    }

    public async UniTask ToggleTurnAround() {
      _isTurnedAround = !_isTurnedAround;
      TurnAroundButton.Enabled = false;
      foreach (RotationAround element in _rotatables) {
        // The returned task is not awaited, so turns overlap; the frame wait only staggers their
        // starts.
        element.TurnAround(_isTurnedAround);
        await UniTask.NextFrame();
      }
      await UniTask.Delay(900);
      TurnAroundButton.Enabled = true;
    }
  }

}
