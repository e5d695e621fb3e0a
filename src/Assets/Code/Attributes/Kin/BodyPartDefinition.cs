/*
 * Serialized description of one body part model: its model set, gender, age group, body part,
 * ethnicity and an ID. All values are read-only from code except the ID, which GenerateID fills
 * with a new random GUID string or the PartID setter assigns directly.
 */
using Assets.Code.Attributes;
using Assets.Code.Attributes.Kin;
using Assets.Code.Library;
using UnityEngine;

namespace Code.Attributes.Kin
{
    public class BodyPartDefinition : MonoBehaviour
    {
        [SerializeField]
        string modelSetName;

        [SerializeField]
        string partID;

        [SerializeField]
        Gender gender;

        [SerializeField]
        AgeID ageID;

        [SerializeField]
        BodyPart bodyPart;

        [SerializeField]
        Ethnicity ethnicity;

        /// <summary>
        /// Each call replaces any previous ID with a new GUID string.
        /// </summary>
        public void GenerateID()
        {
            partID = System.Guid.NewGuid().ToString();
        }

        public BodyPart BodyPart
        {
            get
            {
                return bodyPart;
            }
        }

        public AgeID AgeID
        {
            get
            {
                return ageID;
            }
        }

        public string ModelSetName
        {
            get
            {
                return modelSetName;
            }
        }

        public Gender Gender
        {
            get
            {
                return gender;
            }
        }

        public Ethnicity Ethnicity
        {
            get
            {
                return ethnicity;
            }
        }

        public string PartID
        {
            get { return partID; }
            // Overwrites the ID without any check, including with values GenerateID would not
            // produce.
            set { partID = value; }
        }
    }
}
