/*
 * Pairs a user SEID with a name. Two instances are equal when string.Compare finds the names equal
 * and the SEIDs are equal under ==. The hash combines both with XOR.
 */
using Codice.CM.Common;

namespace Codice.Client.Common
{
  public class ResolvedUser
  {
    public SEID User;
    public string Name;

    public ResolvedUser(SEID user, string name)
    {
      User = user;
      Name = name;
    }

    public override bool Equals(object obj)
    {
      if (!(obj is ResolvedUser))
        return false;

      ResolvedUser resolvedUser = (ResolvedUser)obj;

      return (string.Compare(Name, resolvedUser.Name) == 0) &&
          (User == resolvedUser.User);
    }

    public override int GetHashCode()
    {
      return Name.GetHashCode() ^ User.GetHashCode();
    }
  }
}
