/*
 * One running infection: it adds elapsed time, scaled by a cure speed, until the total reaches the
 * definition's lifetime, then stays finished. Its fields are serialized by both Unity and JSON.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Disease
{
    [Serializable]
    [JsonObject(MemberSerialization.Fields)]
    class Disease
    {
        [SerializeField]
        DiseaseDefinition _diseaseDef;

        [SerializeField]
        float _elapsedTime;

        [SerializeField]
        bool _cureApplied;

        [SerializeField]
        bool _finished;

        public Disease(DiseaseDefinition dd)
        {
            _diseaseDef = dd;
        }

        public DiseaseDefinition DiseaseDef
        {
            get { return _diseaseDef; }
        }

        public bool Finished
        {
            get { return _finished; }
        }

        [SerializeField]
        float _cureSpeed = 1f;

        public bool CureApplied
        {
            get { return _cureApplied; }
        }

        public void Update(float elapsed)
        {
            if (_finished) return;

            // For example, with lifetime 30 and 3-second updates at speed 1, the disease finishes
            // on the tenth update.
            _elapsedTime += elapsed * _cureSpeed;

            if (_elapsedTime >= _diseaseDef.LifeTime)
            {
                _finished = true;
            }
        }
    }
}
