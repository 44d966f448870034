/*
 * Describes a single bee as a plain set of public fields covering position, velocity, heading,
 * size, speeds, animation frame, several timers, spin and fall values, a trail point and its
 * current motion phase; no behaviour lives here.
 */
namespace BrisaTra {
    /// <summary>
    /// No explicit values are given, so Spawning is 0 and is the State of a newly created Bee.
    /// </summary>
    internal enum BeeMotionState {
        Spawning,
        Walking,
        Landing,
        Spinning,
        Falling,
        TakingOff,
        Flying,
        Free,
        Dead,
        LeavingScreen
    }

    internal sealed class Bee {
        public double X;
        public double Y;
        public double VX;
        public double VY;
        public double TargetX;
        public double TargetY;
        public double TargetAngle;
        public double Angle;
        public double Scale;
        public double WalkSpeed;
        public double FlySpeed;
        public int Frame;
        public int FrameStep;
        public double FrameClock;
        public double WingPhase;
        public double SpawnClock;
        public double SmallTurnClock;
        public double LargeTurnClock;
        public double StationaryClock;
        public double HoverGraceClock;
        public bool Stationary;
        public double SpinDegrees;
        public double SpinVelocity;
        public double Gravity;
        public double DeadClock;
        public double TrailX;
        public double TrailY;
        public bool TrailReady;
        public BeeMotionState State;
    }
}
