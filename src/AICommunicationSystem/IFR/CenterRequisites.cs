/*
 * Passes this task requisite only when the aircraft's state flags show center radar contact; every
 * other state fails it.
 */
using UnityEngine;

/// <summary>
/// - Center Radar Tasks.
/// </summary>
namespace AICommunicationSystem.IFR
{
  [CreateAssetMenu(menuName = "TorriLio/AITasks/IFR/Task Requisite/Center Radar Contact")]
  public class CenterRequisites : TaskRequisite
  {
    public override bool ReturnRequisiteSuccess(Aircraft aircraft)
    {
      if (!aircraft.AircraftStateFlags.centerRadarContact) return false;

      return true;
    }
  }
}
