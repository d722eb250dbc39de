/*
 * Base for report sources; only the JSON is required, since both image methods default to
 * already-completed tasks.
 */
using Cinemachine;
using Cysharp.Threading.Tasks;

public abstract class WebAppReportProvider
{
  public abstract string GetReportDataJSON();

  public virtual UniTask CreateResultImage(CinemachineBrain brain)
  {
    return UniTask.CompletedTask;
  }

  public virtual UniTask CreateSetupImage(CinemachineBrain brain)
  {
    return UniTask.CompletedTask;
  }
}
