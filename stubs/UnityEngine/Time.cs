// Stand-in for the engine's Time and Random, with the stand-in's frame method.
namespace UnityEngine
{
    public static class Time
    {
        static float _accumulated;

        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime => 0.02f;
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static int frameCount { get; private set; }

        /// <summary>
        /// Stand-in only (the engine's player loop): runs one frame of the given length. As many
        /// FixedUpdate steps as the accumulated time holds, then Update, then LateUpdate, then the
        /// destroys that are due.
        /// </summary>
        public static void RunFrame(float length)
        {
            Engine.RunDestroys();
            time += length;
            _accumulated += length;
            deltaTime = fixedDeltaTime;
            while (_accumulated >= fixedDeltaTime - 1e-5f)
            {
                _accumulated -= fixedDeltaTime;
                Engine.Broadcast("FixedUpdate");
            }
            deltaTime = length;
            Engine.Broadcast("Update");
            Engine.Broadcast("LateUpdate");
            Engine.RunDestroys();
            frameCount++;
        }
    }

    public static class Random
    {
        static System.Random _random = new System.Random();

        public static float value => (float)_random.NextDouble();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
        }

        public static void InitState(int seed)
        {
            _random = new System.Random(seed);
        }
    }
}
