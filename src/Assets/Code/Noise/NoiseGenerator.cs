/*
 * Layers a list of octaves into one float per coordinate, sampling a shared noise source. Each
 * octave scales the sample and folds it into a running total in list order. The noise source is
 * created only by the NoiseType setter, so that setter must run before GenerateNoise or the
 * preview.
 */
using System.Collections.Generic;
using Assets.Code.Noise;
using UnityEngine;

public class NoiseGenerator : MonoBehaviour
{
    [SerializeField]
    private NoiseFunction noiseType = NoiseFunction.PerlinSimplex;
    public NoiseFunction NoiseType { get { return noiseType; } set { noiseType = value; AssignNoiseType(); } }

    public Texture2D previewTexture;
    public int previewSize = 128;

    [SerializeField]
    private List<Octave> octaves = new List<Octave>();
    public List<Octave> Octaves
    {
        get
        {
            return octaves;
        }
    }

    private Assets.Code.Noise.Noise noise;

    public void AddOctave(Octave o)
    {
        octaves.Add(o);
    }
    public void RemoveOctave(Octave o)
    {
        octaves.Remove(o);
    }
    public void GeneratePreviewTexture()
    {
        // Pixel indices are passed straight in as noise coordinates; Color.white times the value
        // scales alpha along with RGB.
        previewTexture = new Texture2D(previewSize, previewSize);
        for (int x = 0; x < previewSize; x++)
        {
            for (int y = 0; y < previewSize; y++)
            {
                float value = GenerateNoise(x, y);
                previewTexture.SetPixel(x, y, Color.white * value);
            }
        }
        previewTexture.Apply();
    }
    public float GenerateNoise(float x, float y)
    {
        // Starts at 0, so a Multiply or Divide first octave keeps the result at 0.
        float value = 0;
        foreach (var o in octaves)
        {
            // The seed shifts only the x axis; each granularity scales its own axis.
            float noiseValue = noise.Generate(o.seed + x * o.granularityX, y * o.granularityY);
            // An exponent of 0, the Octave default, makes every sample 1. For example, noise 0.5
            // with exponent 2 and weight 3 gives 0.75.
            noiseValue = Mathf.Pow(noiseValue, o.exponent);
            noiseValue *= o.Weight;

            switch (o.Function)
            {
                case Octave.OctaveFunction.Add:
                    value += noiseValue;
                    break;
                case Octave.OctaveFunction.Divide:
                    // Non-positive values are skipped, so the total is never divided by zero or
                    // flipped in sign.
                    if (noiseValue > 0)
                        value /= noiseValue;
                    break;
                case Octave.OctaveFunction.Multiply:
                    value *= noiseValue;
                    break;
                case Octave.OctaveFunction.Subtract:
                    value -= noiseValue;
                    break;
            }
        }
        return value;
    }
    private void AssignNoiseType()
    {
        // Other NoiseFunction values leave the current noise source unchanged.
        if (NoiseType == NoiseFunction.PerlinSimplex)
            noise = new PerlinSimplexNoise2D();
    }
}

[System.Serializable]
public class Octave
{
    public float granularityX = 0;
    public float granularityY = 0;
    public float exponent = 0;
    public float seed = 0;
    public enum OctaveFunction
    {
        Add,
        Subtract,
        Multiply,
        Divide
    }
    public OctaveFunction Function = OctaveFunction.Add;
    public float Weight = 1;
    public Octave(OctaveFunction of = OctaveFunction.Add, float weight = 1)
    {
        Function = of;
        Weight = weight;
    }
}
