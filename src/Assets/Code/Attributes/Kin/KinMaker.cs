/*
 * Builds a character's body from body-part prefabs and keeps enough data to rebuild it after a
 * load. A torso prefab is instantiated under the object's rotation point, then a head, two arms
 * and two legs are parented to named attach points inside it. Parts come from a static lookup from
 * BodyPartDefinition to prefab. They are picked at random by part type, age, ethnicity, gender and
 * model set, or found again by stored part ID when cloning or loading. The chosen scales and part
 * IDs sit in serialized fields, which GenerateKin reads back. After each rebuild the component
 * enables itself so the next Update rebinds the Animator once and then disables it again.
 */
using Assets.Code.Attributes;
using Assets.Code.Attributes.Kin;
using Assets.Code.Library;
using Assets.Code.Persistence;
using Assets.Code.Utility;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

namespace Code.Attributes.Kin
{
  public class KinMaker : MonoBehaviour
  {
    /// <summary>
    /// Chooses the age scale in GetAgeScale and the age range in GenerateAge; every generator
    /// overwrites it.
    /// </summary>
    [SerializeField]
    private AgeID ageID = AgeID.Adult;
    // Tweak Variables
    [Header("Scale Ranges")]

    [SerializeField]
    private float armMinScale = 0.8f;

    /// <summary>
    /// Each min/max pair bounds a random.NextFloat draw; for example, an arm scale is drawn between
    /// 0.8 and 1.2.
    /// </summary>
    [SerializeField]
    private float armMaxScale = 1.2f;

    [SerializeField]
    private float legMinScale = 0.9f;

    [SerializeField]
    private float legMaxScale = 1.1f;

    [SerializeField]
    private float headMinScale = 0.9f;

    [SerializeField]
    private float headMaxScale = 1.3f;

    [SerializeField]
    private float torsoMinScale = 0.9f;

    [SerializeField]
    private float torsoMaxScale = 1.1f;

    /// <summary>
    /// Age scales multiply only the torso's scale, but the head and limbs are children of the
    /// torso, so they inherit it: a child with torso scale 1.0 ends up 0.8 in every part.
    /// </summary>
    [SerializeField]
    private float adultScale = 1f;

    [SerializeField]
    private float childScale = 0.8f;

    [SerializeField]
    private float elderlyScale = 0.925f;

    /// <summary>
    /// Kept out of JSON; only the part IDs below persist, and they are resolved back to prefabs
    /// through the lookup.
    /// </summary>
    [JsonIgnore]
    [SerializeField]
    private GameObject[] bodyPartPrefabs;

    // Runtime Variables
    [SerializeField]
    private float torsoScale;
    /// <summary>
    /// These scales and IDs are written by the generators and ConstructParts, and read again on
    /// deserialization and by CloneKin and Grow.
    /// </summary>
    [SerializeField]
    private float headScale;
    [SerializeField]
    private float armScale;
    [SerializeField]
    private float legScale;

    [SerializeField]
    private string torsoID;
    [SerializeField]
    private string headID;
    [SerializeField]
    private string armID;
    [SerializeField]
    private string legID;

    /// <summary>
    /// Set after each rebuild so the next Update rebinds the Animator to the new bone hierarchy.
    /// </summary>
    private bool needRebind;

    /// <summary>
    /// Static, so it is shared by every KinMaker and filled from the prefab array of whichever
    /// instance calls CacheLookup first.
    /// </summary>
    private static Dictionary<BodyPartDefinition, GameObject> bodyPartLookup = new Dictionary<BodyPartDefinition, GameObject>();
    private static System.Random random = new System.Random();

    [OnLateDeserialized]
    public void OnLateDeseralized(StreamingContext context)
    {
      // Dead kin are not rebuilt on load; only living ones get their body regenerated from the
      // saved IDs.
      var health = GetComponent<Health>();
      if (health.Status != HealthState.Dead)
      {
        GenerateKin(ageID, torsoScale, headScale, armScale, legScale, torsoID, headID, armID, legID);
        // Also rebinds a frame later, in addition to the Update rebind.
        StartCoroutine(DelayedRebind());
      }
    }

    private void Awake()
    {
      CacheLookup();
    }

    private void CacheLookup()
    {
      // Runs only while the shared lookup is empty, so later instances reuse the first fill.
      if (bodyPartLookup.Count == 0)
      {
        bodyPartLookup = new Dictionary<BodyPartDefinition, GameObject>();
        foreach (var partPrefab in bodyPartPrefabs)
        {
          var bodyPart = partPrefab.GetComponent<BodyPartDefinition>();
          bodyPartLookup.Add(bodyPart, partPrefab);
        }
      }
    }

    public void CloneKin(KinMaker otherKin)
    {
      // Copies the other kin's age, scales and part IDs, so the clone gets the same prefabs and
      // proportions; KinInfo is not copied.
      GenerateKin(otherKin.ageID, otherKin.torsoScale, otherKin.headScale, otherKin.armScale, otherKin.legScale, otherKin.torsoID, otherKin.headID, otherKin.armID, otherKin.legID);
    }

    public void GenerateKin(AgeID ageID, float torsoScale, float headScale, float armScale, float legScale, string torsoID, string headID, string armID, string legID)
    {
      this.ageID = ageID;
      this.torsoScale = torsoScale;
      this.headScale = headScale;
      this.armScale = armScale;
      this.legScale = legScale;
      var ageScale = GetAgeScale(ageID);
      // Prefabs are resolved by stored ID; an unknown ID throws from GetBodyPartPrefab.
      ConstructParts(ageScale, torsoScale, headScale, armScale, legScale, GetBodyPartPrefab(torsoID), GetBodyPartPrefab(headID), GetBodyPartPrefab(armID), GetBodyPartPrefab(legID));
      needRebind = true;
      enabled = true;
    }

    public void GenerateRandomKin(AgeID ageID)
    {
      // Even odds between the two ethnicities.
      var ethnicity = random.NextDouble() < 0.5 ? Ethnicity.White : Ethnicity.Other;

      this.ageID = ageID;
      var ageScale = GetAgeScale(ageID);

      torsoScale = random.NextFloat(torsoMinScale, torsoMaxScale);
      headScale = random.NextFloat(headMinScale, headMaxScale);
      armScale = random.NextFloat(armMinScale, armMaxScale);
      legScale = random.NextFloat(legMinScale, legMaxScale);

      // The torso is picked with Gender.None so any gender matches; its model set then decides the
      // gender and restricts the other parts to that same set.
      var torso = GetBodyPartPrefab(BodyPart.Torso, ethnicity, Gender.None, ageID);
      var setName = torso.GetComponent<BodyPartDefinition>().ModelSetName;
      var gender = GetGenderFromSet(setName);
      var head = GetBodyPartPrefab(BodyPart.Head, ethnicity, gender, ageID, setName);
      var arm = GetBodyPartPrefab(BodyPart.Arm, ethnicity, gender, ageID, setName);
      var leg = GetBodyPartPrefab(BodyPart.Leg, ethnicity, gender, ageID, setName);

      ConstructParts(ageScale, torsoScale, headScale, armScale, legScale, torso, head, arm, leg);
      var kinInfo = GetComponent<KinInfo>();
      kinInfo.Gender = gender;
      kinInfo.Ethnicity = ethnicity;

      kinInfo.SetAge(GenerateAge());

      needRebind = true;
      enabled = true;
    }

    /// <summary>
    /// Returns the gender of the first part in the set that has one; throws if every part in the
    /// set has Gender.None.
    /// </summary>
    private Gender GetGenderFromSet(string set)
    {
      CacheLookup();
      foreach (var part in bodyPartLookup.Keys)
      {
        if (part.ModelSetName == set && part.Gender != Gender.None)
        {
          return part.Gender;
        }
      }
      throw new Exception("Could not determine gender for Set: " + set);
    }

    /// <summary>
    /// Like the random overload, but the torso is filtered by the given gender and ethnicity
    /// instead of picking them.
    /// </summary>
    internal void GenerateRandomKin(AgeID ageID, Gender gender, Ethnicity ethnicity)
    {
      this.ageID = ageID;
      var ageScale = GetAgeScale(ageID);
      torsoScale = random.NextFloat(torsoMinScale, torsoMaxScale);
      headScale = random.NextFloat(headMinScale, headMaxScale);
      armScale = random.NextFloat(armMinScale, armMaxScale);
      legScale = random.NextFloat(legMinScale, legMaxScale);

      var torso = GetBodyPartPrefab(BodyPart.Torso, ethnicity, gender, ageID);
      var setName = torso.GetComponent<BodyPartDefinition>().ModelSetName;
      var head = GetBodyPartPrefab(BodyPart.Head, ethnicity, gender, ageID, setName);
      var arm = GetBodyPartPrefab(BodyPart.Arm, ethnicity, gender, ageID, setName);
      var leg = GetBodyPartPrefab(BodyPart.Leg, ethnicity, gender, ageID, setName);

      ConstructParts(ageScale, torsoScale, headScale, armScale, legScale, torso, head, arm, leg);
      var kinInfo = GetComponent<KinInfo>();
      kinInfo.Gender = gender;
      kinInfo.Ethnicity = ethnicity;

      kinInfo.SetAge(GenerateAge());

      needRebind = true;
      enabled = true;
    }

    /// <summary>
    /// Reads the ageID field, not a parameter, so callers set it first, as both generators do.
    /// </summary>
    private float GenerateAge()
    {
      switch (ageID)
      {
        case AgeID.Child:
          return HelperMethods.Random.Next(2, 18);
        case AgeID.Adult:
          return HelperMethods.Random.Next(18, 60);
        case AgeID.Elderly:
          return HelperMethods.Random.Next(60, 85);
        default:
          throw new NotImplementedException("AgeID -> " + ageID + " is not implemented");
      }
    }

    /// <summary>
    /// Records the part IDs first, so the saved IDs always match the prefabs built here, then
    /// replaces the whole body.
    /// </summary>
    private void ConstructParts(float ageScale, float torsoScale, float headScale, float armScale, float legScale, GameObject torsoPrefab, GameObject headPrefab, GameObject armPrefab, GameObject legPrefab)
    {
      torsoID = torsoPrefab.GetComponent<BodyPartDefinition>().PartID;
      headID = headPrefab.GetComponent<BodyPartDefinition>().PartID;
      armID = armPrefab.GetComponent<BodyPartDefinition>().PartID;
      legID = legPrefab.GetComponent<BodyPartDefinition>().PartID;

      var rotationPoint = gameObject.FindRotationPoint();
      rotationPoint.gameObject.DestroyChildren();
      // Reset before measuring the feet so the offset below is computed from a known starting
      // position.
      rotationPoint.localPosition = Vector3.zero;
      var torso = Instantiate(torsoPrefab);
      torso.name = "Torso";
      // Passing false keeps the prefab's local position and rotation relative to the new parent.
      torso.transform.SetParent(rotationPoint, false);
      torso.transform.localScale = (Vector3.one * torsoScale) * ageScale;

      // The torso prefab must contain these five named rotation points, each with an AttachPoint
      // child.
      var headAttachPoint = torso.FindChild("HeadRotationPoint", true).gameObject.FindChild("AttachPoint", true);
      var leftArmAttachPoint = torso.FindChild("LeftArmRotationPoint", true).gameObject.FindChild("AttachPoint", true);
      var rightArmAttachPoint = torso.FindChild("RightArmRotationPoint", true).gameObject.FindChild("AttachPoint", true);
      var leftLegAttachPoint = torso.FindChild("LeftLegRotationPoint", true).gameObject.FindChild("AttachPoint", true);
      var rightLegAttachPoint = torso.FindChild("RightLegRotationPoint", true).gameObject.FindChild("AttachPoint", true);

      var head = Instantiate(headPrefab);
      head.name = "Head";
      head.transform.SetParent(headAttachPoint, false);
      head.transform.localScale = Vector3.one * headScale;

      var leftArm = Instantiate(armPrefab);
      leftArm.name = "LeftArm";
      leftArm.transform.SetParent(leftArmAttachPoint, false);
      leftArm.transform.localScale = Vector3.one * armScale;

      var rightArm = Instantiate(armPrefab);
      rightArm.name = "RightArm";
      rightArm.transform.SetParent(rightArmAttachPoint, false);
      // The right limb copies the left's scale so both sides always match.
      rightArm.transform.localScale = leftArm.transform.localScale;

      var leftLeg = Instantiate(legPrefab);
      leftLeg.name = "LeftLeg";
      leftLeg.transform.SetParent(leftLegAttachPoint, false);
      leftLeg.transform.localScale = Vector3.one * legScale;

      var rightLeg = Instantiate(legPrefab);
      rightLeg.name = "RightLeg";
      rightLeg.transform.SetParent(rightLegAttachPoint, false);
      rightLeg.transform.localScale = leftLeg.transform.localScale;

      // Uses the left leg's box collider, in world space, to find the lowest point of the feet.
      var feetCollider = leftLeg.GetComponentInChildren<BoxCollider>();
      var arr = feetCollider.bounds.GetCorners().Select(c => c.y).ToArray();
      var minHeight = Mathf.Min(arr);
      // Shifts the body so the feet sit at the object's level. For example, with minHeight 1.2 and
      // a local y of 0.2, the rotation point moves to y = -1.0, plus the fixed 0.5 x/z offset.
      rotationPoint.localPosition = new Vector3(0.5f, 0, 0.5f) - Vector3.up * (minHeight - transform.localPosition.y);

      // After measuring, every box collider in the body is removed, inactive ones included.
      // Destroy is used in play mode and DestroyImmediate in edit mode, where Destroy is not
      // allowed.
      var colliders = rotationPoint.GetComponentsInChildren<BoxCollider>(true);
      foreach (var collider in colliders)
      {
        if (Application.isPlaying)
        {
          Destroy(collider);
        }
        else
        {
          DestroyImmediate(collider);
        }
      }
    }

    private float GetAgeScale(AgeID ageID)
    {
      float ageScale;
      switch (ageID)
      {
        case AgeID.Child:
          ageScale = childScale;
          break;
        case AgeID.Adult:
          ageScale = adultScale;
          break;
        case AgeID.Elderly:
          ageScale = elderlyScale;
          break;
        default:
          // An age without its own case falls back to scale 1.
          ageScale = 1;
          break;
      }
      return ageScale;
    }

    private GameObject GetBodyPartPrefab(BodyPart partType, Ethnicity ethnicity, Gender gender, AgeID ageID, string setName = "")
    {
      CacheLookup();

      // Ordering by fresh GUIDs shuffles the parts, so the first match below is a random pick
      // among all matches.
      var bodyParts = bodyPartLookup.OrderBy(b => Guid.NewGuid());

      foreach (var part in bodyParts)
      {
        if (part.Key.BodyPart == partType)
        {
          // Without a set name, a part must match the type and age. A part's Ethnicity.None
          // matches any ethnicity, and Gender.None on either side matches any gender.
          if (string.IsNullOrEmpty(setName))
          {
            if (part.Key.AgeID == ageID)
            {
              if (part.Key.Ethnicity == Ethnicity.None || part.Key.Ethnicity == ethnicity)
              {
                if (gender == Gender.None || part.Key.Gender == Gender.None || part.Key.Gender == gender)
                {
                  return part.Value;
                }
              }
            }
          }
          else if (part.Key.ModelSetName == setName && part.Key.AgeID == ageID)
          {
            return part.Value;
          }
        }
      }

      throw new Exception("Could not find a body part for -> " + partType);
    }

    /// <summary>
    /// Linear search that returns the first part whose PartID matches.
    /// </summary>
    private GameObject GetBodyPartPrefab(string partID)
    {
      CacheLookup();

      foreach (var part in bodyPartLookup)
      {
        if (part.Key.PartID == partID)
        {
          return part.Value;
        }
      }

      throw new Exception("Could not find body part with ID -> " + partID);
    }

    /// <summary>
    /// Rebuilds the body for a new age from the current model set, keeping the stored per-part
    /// scales. Only the age scale and the prefabs change.
    /// </summary>
    public void Grow(AgeType ageType, Gender gender, Ethnicity ethnicity)
    {
      var setName = GetComponentInChildren<BodyPartDefinition>().ModelSetName;
      // Any AgeType other than Adult or Elderly maps to Child.
      var ageID = ageType == AgeType.Adult ? AgeID.Adult : ageType == AgeType.Elderly ? AgeID.Elderly : AgeID.Child;

      var torso = GetBodyPartPrefab(BodyPart.Torso, ethnicity, gender, ageID, setName);
      var head = GetBodyPartPrefab(BodyPart.Head, ethnicity, gender, ageID, setName);
      var arm = GetBodyPartPrefab(BodyPart.Arm, ethnicity, gender, ageID, setName);
      var leg = GetBodyPartPrefab(BodyPart.Leg, ethnicity, gender, ageID, setName);

      this.ageID = ageID;
      var ageScale = GetAgeScale(ageID);

      ConstructParts(ageScale, torsoScale, headScale, armScale, legScale, torso, head, arm, leg);

      needRebind = true;
      enabled = true;
    }

    private IEnumerator DelayedRebind()
    {
      // Waits one frame before rebinding.
      yield return null;
      GetComponent<Animator>().Rebind();
    }

    /// <summary>
    /// Acts as a one-shot: after one frame it rebinds if needed and disables itself until a
    /// generator enables it again.
    /// </summary>
    private void Update()
    {
      if (needRebind)
      {
        GetComponent<Animator>().Rebind();
        needRebind = false;
      }
      enabled = false;
    }
  }
}
