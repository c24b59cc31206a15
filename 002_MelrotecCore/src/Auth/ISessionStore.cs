/*
 * Storage for one saved Session. SessionService catches and logs anything Load, Save or Forget
 * throws.
 */
namespace Melrotec.Core.Auth;

public interface ISessionStore
{
    Session? Load();
    void Save(Session session);
    void Forget();
}
