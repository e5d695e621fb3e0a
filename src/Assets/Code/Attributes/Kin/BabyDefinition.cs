/*
 * Stores a gender and an ethnicity that are serialized as private Unity inspector fields, and
 * exposes both as read-only properties to other code.
 */
using UnityEngine;

namespace Assets.Code.Attributes.Kin
{
    public class BabyDefinition : MonoBehaviour
    {
        [SerializeField]
        private Gender gender;

        [SerializeField]
        private Ethnicity ethnicity;

        public Gender Gender { get { return gender; } }

        public Ethnicity Ethnicity { get { return ethnicity; } }
    }
}
