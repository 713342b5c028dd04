/*
 * Only stores inspector settings for a path test (taxi direction, search type, start and target
 * positions) and has no methods.
 */
using Pathing;
using global::Pathing;
using UnityEngine;

public class DebugPathBuilder : MonoBehaviour
{
    [SerializeField] private TaxiDirection taxiDirection;
    [SerializeField] private TaxiPathCalculator.PathingSearchType pathingSearchType;
    [SerializeField] private Vector3 startPosition;
    [SerializeField] private Vector3 targetPosition;
}
