using System.Collections.Generic;
using UnityEngine;

namespace Keystone
{
    /// <summary>
    /// A lens the game's camera is pointed through.
    /// </summary>
    public interface ILens
    {
        string Name { get; }

        /// <summary>Whether the lens exists in this install; a lens that does not is not offered at all.</summary>
        bool Works { get; }

        /// <summary>Points it at the camera with the given look.</summary>
        void Use(Camera camera, Look look);

        /// <summary>Put back however it is seen without one.</summary>
        void Off();
    }

    /// <summary>
    /// What a lens is set to for the camera: focal length, sensor, aperture, focus and the effects drawn with it.
    /// </summary>
    public struct Look
    {
        public float focal;

        public float sensorHigh;

        /// <summary>The aperture.</summary>
        public float stop;

        /// <summary>What the lens is focused at.</summary>
        public float focus;

        public int blur;

        public float open;

        public float grain;

        /// <summary>The corners of everything it sees.</summary>
        public float corners;

        /// <summary>Colour fringing.</summary>
        public float fringe;

        /// <summary>Straight-line distortion.</summary>
        public float bend;
    }

    /// <summary>An engine's fuel, by what must be there.</summary>
    public enum Fuel { None, Kerosene, Hydrogen, Methane, Storable, Solid, Mono, Reactor }

    /// <summary>
    /// A tint drawn over the picture on screen.
    /// </summary>
    public interface IFilm
    {
        string Name { get; }
        bool Works { get; }

        /// <summary>Why it does not work.</summary>
        string Why { get; }

        /// <summary>Whether it covers the whole screen.</summary>
        bool Wide { get; }

        /// <summary>Draws the screen its way with the given grade.</summary>
        void Use(Grade grade);

        /// <summary>Puts the screen back the way it was found.</summary>
        void Off();
    }

    /// <summary>
    /// One meter of what the game's frames cost.
    /// </summary>
    public interface IMeter
    {
        string Name { get; }

        /// <summary>Whether it is here to meter at all; one that is not is not listed.</summary>
        bool Works { get; }

        /// <summary>Why it does not work.</summary>
        string Why { get; }

        /// <summary>Whether it is running.</summary>
        bool Running { get; }

        /// <summary>Asks it to begin metering.</summary>
        void Start();

        /// <summary>Asks it to stop metering.</summary>
        void Stop();

        /// <summary>The costs it has measured.</summary>
        IList<Cost> Costs { get; }

        /// <summary>What a frame costs, in real seconds.</summary>
        double Frame { get; }

        /// <summary>What the meter itself costs of that.</summary>
        double Itself { get; }

        /// <summary>What it has to say, in words; empty when there is nothing.</summary>
        string Report { get; }
    }
}
