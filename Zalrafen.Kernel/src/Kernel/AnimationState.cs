/*
 * Copies the ID, name and soft flag of an animation state into a read-only object, and does the
 * same for a state connection's ID, name and the IDs of its two end states. Each object's ToString
 * gives a short label with a signed ID.
 */
using Zalrafen.Kernel.Animation;
using System.ComponentModel;

namespace Zalrafen.Kernel
{
  /// <summary>
  /// Thin wrapper around an Animation.State
  /// </summary>
  public sealed class AnimationState
  {
    public int ID { get; private set; }
    public string Name { get; private set; }

    public bool IsSoftState { get; private set; }

    internal AnimationState(State s)
    {
      this.ID = s.StateID;
      this.Name = s.Name;
      this.IsSoftState = s.IsSoftState;
    }

    [Localizable(false)]
    public override string ToString()
    {
      // The ID is always signed and two digits wide: ID 5 named Idle gives "S+05 Idle", and ID -3
      // of a soft state named Run gives "S-03 Run (Soft)".
      if (IsSoftState)
        return string.Format("S{0:+00;-00} {1} (Soft)", ID, Name);
      else
        return string.Format("S{0:+00;-00} {1}", ID, Name);
    }
  }

  /// <summary>
  /// Thin wrapper around an Animation.StateConnection
  /// </summary>
  public sealed class AnimationConnection
  {
    public int ID { get; private set; }
    public string Name { get; private set; }

    public int FromStateID { get; private set; }
    public int ToStateID { get; private set; }

    internal AnimationConnection(StateConnectionItem c)
    {
      this.ID = c.ID;
      this.Name = c.Name;

      var a = c.Connection.Mark1.State.StateID;
      var b = c.Connection.Mark2.State.StateID;

      // A negative connection ID reverses the direction. With Mark1 on state 1 and Mark2 on state
      // 4, ID 2 runs from 1 to 4 and ID -2 runs from 4 to 1.
      this.FromStateID = ID >= 0 ? a : b;
      this.ToStateID = ID >= 0 ? b : a;
    }

    [Localizable(false)]
    public override string ToString()
    {
      // For example, ID 2 named Go from state 1 to state 4 gives "C+02 Go (S01-S04)".
      return string.Format("C{0:+00;-00} {1} (S{2:00}-S{3:00})", ID, Name, FromStateID, ToStateID);
    }

  }
}
