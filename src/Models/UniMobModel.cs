/*
 * Base types for UniMob-backed models: a MonoBehaviour kind that must implement Initialize, and a
 * plain kind that owns its Lifetime. Both refuse ClearAndReload and ignore mode changes unless
 * overridden.
 */
namespace Models {

  using UniMob;

  public abstract class UniMobModelMB : LifetimeMonoBehaviour {
    public abstract void Initialize();
    public virtual bool ClearAndReload() => false;
    public virtual void SetModelMode(ModelMode mode) { }
  }

  public abstract class UniMobModel : ILifetimeScope {
    private readonly LifetimeController _lifetimeController = new LifetimeController();

    public Lifetime Lifetime {
      get { return _lifetimeController.Lifetime; }
    }

    public virtual bool ClearAndReload() => false;

    public virtual void SetModelMode(ModelMode mode) { }
  }

}
