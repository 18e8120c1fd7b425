/*
 * Gives IClock Unity's Time.time, the scaled seconds since play began.
 */
using KydlCore.Core;
using UnityEngine;

namespace GrabAndClimbIt.Integrations.Valheim {
  internal sealed class GameClock : IClock {
    public float Now => Time.time;
  }
}
