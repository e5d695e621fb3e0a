/*
 * A component with no fields or methods, so adding it to a GameObject only marks that object.
 */
using UnityEngine;

namespace Assets.Code.Persistence
{
    public class DontSerialize : MonoBehaviour
    {
    }
}
