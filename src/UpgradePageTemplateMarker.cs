/*
 * Declares an empty component type that carries no data or behaviour.
 */
using UnityEngine;

namespace REPOModSkillTree;

internal sealed class UpgradePageTemplateMarker : MonoBehaviour
{
}
