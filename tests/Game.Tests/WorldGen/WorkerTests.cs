/*
 * Tests the game's work factory and its noise preview, each test starting a fresh player through
 * World first. The first test queues tasks on the high and low priority workers and drives frames
 * until their callbacks or side effects show. It then checks which thread ran the work, that a
 * throwing task is logged and the next task still runs, and that AbortAll waits for a task in
 * progress. The second test builds a 16 by 16 preview from one octave, then adds a multiplying
 * octave and compares each pixel.
 */
using System;
using System.Linq;
using System.Threading;
using Assets.Code.Noise;
using Assets.Code.Threading;
using Assets.Code.Utility;
using UnityEngine;
using Xunit;

namespace Game.Tests.WorldGen
{
    [Collection("Player")]
    public class WorkerTests
    {
        [Fact]
        public void WorkRunsOnWorkerThreadsAndSurvivesFaults()
        {
            World.NewGameScene();
            var factory = Engine.WorkFactory;
            // The id of the thread that drives frames, so the work can be shown to have run on
            // another thread.
            var main = Thread.CurrentThread.ManagedThreadId;
            // Each value stays 0 until its task or callback sets it, so 0 means not yet run.
            int ranOn = 0, calledBack = 0, after = 0;
            factory.EnqueueWork(WorkPriority.High, () => ranOn = Thread.CurrentThread.ManagedThreadId, () => calledBack = 1, "test work");
            // The throwing task is queued on the low worker before the next low task, so that
            // task's finishing shows the worker outlived the exception.
            factory.EnqueueWork(WorkPriority.Low, () => { throw new InvalidOperationException("broken task"); }, "faulty");
            factory.EnqueueWork(WorkPriority.Low, () => after = 1, "after the fault");
            World.Until(() => calledBack == 1 && after == 1);
            Assert.NotEqual(0, ranOn);
            Assert.NotEqual(main, ranOn);
            // The exception's message must appear in the log of the worker keyed "Worker Low".
            Assert.Contains(factory.workers["Worker Low"].messages, m => m.StartsWith("broken task"));

            // Shutting down waits for every thread of the parallel worker, also one still in its task.
            int started = 0, finished = 0;
            // The sleep keeps this task running while AbortAll is called.
            factory.EnqueueWork(WorkPriority.High, () => { started = 1; Thread.Sleep(300); finished = 1; }, "long work");
            World.Until(() => started == 1);
            factory.AbortAll();
            // finished is already 1 when AbortAll returns, so the call blocked until the sleeping
            // task completed.
            Assert.Equal(1, finished);
            Assert.True(factory.workers.Values.All(w => w.Exited));
            Assert.False(factory.Busy);
        }

        [Fact]
        public void NoisePreviewCombinesOctavesInOrder()
        {
            World.Menu();
            var generator = new GameObject("Noise").AddComponent<NoiseGenerator>();
            generator.NoiseType = NoiseFunction.PerlinSimplex;
            generator.previewSize = 16;
            generator.AddOctave(new Octave { granularityX = 0.1f, granularityY = 0.1f, exponent = 1 });
            generator.GeneratePreviewTexture();
            var single = generator.previewTexture;
            Assert.Equal(16, single.width);
            // Reads the red channel row by row: index i is pixel x = i % 16, y = i / 16, so i = 35
            // is (3, 2).
            var values = Enumerable.Range(0, 16 * 16).Select(i => single.GetPixel(i % 16, i / 16).r).ToArray();
            // More than 10 distinct values rules out a flat preview.
            Assert.True(values.Distinct().Count() > 10, "flat preview");
            Assert.All(values, v => Assert.InRange(v, -1f, 1f));

            // A multiplying octave of weight 0.5 (exponent 0: noise^0 = 1) halves what the octaves before it made.
            generator.AddOctave(new Octave(Octave.OctaveFunction.Multiply, 0.5f));
            generator.GeneratePreviewTexture();
            for (int i = 0; i < values.Length; i++)
                Assert.Equal(values[i] * 0.5f, generator.previewTexture.GetPixel(i % 16, i / 16).r, 5);
        }
    }
}
