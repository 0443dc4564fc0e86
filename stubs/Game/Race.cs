// Stand-in for the racing game: a small driving model of a car lapping a track, and the telemetry
// datagram the game sends for each moment of it (FM7 311 bytes, FH4/FH5 324, FM8 331).
using System;
using System.IO;

namespace Game
{
    public class Race
    {
        // A straight has no radius; a corner turns left (Dir 1) or right (Dir -1). Bump is the
        // spring travel ratio the road's bumps add, Wave their length in metres.
        record Section(float Length, float Radius, int Dir, float Bump, float Wave, bool Coast = false, bool Kerb = false);

        static readonly Section[] Track =
        {
            new(1500, 0, 0, 0.015f, 20),                // main straight, a dip at 600 m
            new(94, 30, -1, 0.03f, 8, Kerb: true),     // hairpin
            new(190, 0, 0, 0.015f, 20, Coast: true),    // the driver lifts at 95 km/h and coasts
            new(126, 80, 1, 0.02f, 12),
            new(450, 0, 0, 0.05f, 5),                   // bumpy
            new(110, 45, 1, 0.03f, 8),
            new(300, 0, 0, 0.015f, 20),
            new(105, 60, -1, 0.02f, 10),
        };

        const float Grip = 12f;                  // m/s², cornering and braking (about 1.2 g)
        const float Mass = 1300f, WheelRadius = 0.33f, FinalDrive = 3.6f, Drag = 0.00032f;
        const float MaxRpm = 8000f, IdleRpm = 900f;
        static readonly float[] Ratios = { 3.5f, 2.4f, 1.8f, 1.4f, 1.15f, 0.95f };

        public static int DemoCar(string game) => game switch { "FM8" => 3035, "FH4" => 444, "FH5" => 1272, _ => 1247 };

        readonly string _game;
        readonly int _carID;
        readonly float _dt;

        float _time, _lapTime, _bestLap, _s, _distance, _v, _heading, _x, _z;
        float _limiterTime, _brakeTime;
        int _gear = 1, _section = -1;
        bool _braking, _coasting;

        // this moment
        float _rpm, _throttle, _brake, _aLong, _aLat, _k;
        bool _spin, _locked, _kerb;
        readonly float[] _spring = new float[4], _slip = new float[4], _wheel = new float[4];

        public int Laps { get; private set; }
        public float LastLapTime { get; private set; }

        public Race(string game, int carID, int rate)
        {
            _game = game;
            _carID = carID;
            _dt = 1f / rate;
        }

        static float RpmPerMS(int gear) => Ratios[gear - 1] * FinalDrive / WheelRadius * 60f / (2f * MathF.PI);
        static float Torque(float rpm) => 550f - 1.44e-5f * (rpm - 5000f) * (rpm - 5000f);

        /// <summary>
        /// Drives on for one datagram's time and gives that datagram.
        /// </summary>
        public byte[] Next()
        {
            Step();
            return Datagram();
        }

        void Step()
        {
            float dt = _dt;
            int i = 0;
            float offset = _s;
            while (offset >= Track[i].Length) offset -= Track[i++].Length;
            Section sec = Track[i];
            if (i != _section) { _section = i; _coasting = false; }

            // A corner tightens over its first fifth and opens over its last
            float ramp = sec.Radius > 0 ? Math.Min(1f, Math.Min(offset, sec.Length - offset) / (0.2f * sec.Length)) : 0f;
            _k = sec.Radius > 0 ? sec.Dir * ramp / sec.Radius : 0f;
            _kerb = sec.Kerb && ramp >= 1f;

            // The corners ahead: the braking they need (1 = full) or, inside one, its speed
            float demand = 0f, cornerSpeed = float.MaxValue, ahead = -offset;
            for (int j = 0; j < Track.Length && ahead < 1000f; ahead += Track[(i + j) % Track.Length].Length, j++)
            {
                Section c = Track[(i + j) % Track.Length];
                if (c.Radius <= 0 || ahead + 0.8f * c.Length <= 0) continue;
                float vc = MathF.Sqrt(Grip * c.Radius), d = ahead + 0.2f * c.Length;
                if (d <= 0.5f) cornerSpeed = Math.Min(cornerSpeed, vc);
                else demand = Math.Max(demand, (_v * _v - vc * vc) / (2f * d * Grip));
            }
            if (demand >= 0.97f) _braking = true;
            else if (demand < 0.3f) _braking = false;
            _brakeTime = _braking ? _brakeTime + dt : 0f;
            _coasting |= sec.Coast && _v * 3.6f >= 95f;

            _aLat = _v * _v * _k;
            float room = MathF.Sqrt(Math.Max(0f, Grip * Grip - _aLat * _aLat));
            _throttle = 0f; _brake = 0f; _spin = false;
            bool onLimiter = false;
            if (_braking)
            {
                _brake = Math.Min(1f, demand);
                _aLong = -_brake * Math.Max(room, 0.5f * Grip);
            }
            else if (_v >= cornerSpeed - 0.05f)
            {
                _throttle = 0.3f;
                _aLong = Math.Max((cornerSpeed - _v) / dt, -Grip);
            }
            else if (_coasting)
                _aLong = -(Drag * _v * _v + 0.6f);
            else
            {
                // Full throttle: up a gear after a moment on the limiter, down when the revs drop
                _throttle = 1f;
                if (_gear < Ratios.Length && _limiterTime >= 0.4f) { _gear++; _limiterTime = 0f; }
                float drive = Torque(Math.Max(_v * RpmPerMS(_gear), 3000f)) * Ratios[_gear - 1] * FinalDrive / WheelRadius / Mass;
                _spin = drive > room;
                _aLong = Math.Min(drive, room) - Drag * _v * _v;
                float vMax = MaxRpm / RpmPerMS(_gear);
                if (_v + _aLong * dt >= vMax) { _aLong = (vMax - _v) / dt; onLimiter = true; }
            }
            _limiterTime = onLimiter ? _limiterTime + dt : 0f;
            while (_gear > 1 && _v * RpmPerMS(_gear) < 4500f && _v * RpmPerMS(_gear - 1) < 7200f) _gear--;

            _v = Math.Max(0f, _v + _aLong * dt);
            _rpm = onLimiter ? MaxRpm - 250f * (1f - (_time * 8f % 1f))
                 : Math.Clamp(_v * RpmPerMS(_gear) * (_spin ? 1.15f : 1f), _throttle > 0 && _gear == 1 ? 3000f : IdleRpm, MaxRpm);
            _locked = _braking && _brake >= 0.95f && _brakeTime < 0.25f;

            float ds = _v * dt;
            _s += ds; _distance += ds; _heading += ds * _k;
            _x += MathF.Sin(_heading) * ds; _z += MathF.Cos(_heading) * ds;
            _time += dt; _lapTime += dt;
            float lapLength = 0f;
            foreach (Section t in Track) lapLength += t.Length;
            if (_s >= lapLength)
            {
                _s -= lapLength;
                Laps++;
                LastLapTime = _lapTime;
                _bestLap = _bestLap == 0 || _lapTime < _bestLap ? _lapTime : _bestLap;
                _lapTime = 0f;
            }

            // Springs: load moves forward under braking and outward in corners, the road adds bumps
            float gLong = _aLong / 9.81f, gLat = _aLat / 9.81f, u = Math.Min(1f, MathF.Sqrt(_aLat * _aLat + _aLong * _aLong) / Grip);
            for (int w = 0; w < 4; w++)
            {
                bool front = w < 2, left = w % 2 == 0;
                float at = offset - (front ? 0f : 2.6f) + (left ? 0f : 0.3f * sec.Wave);
                _spring[w] = 0.45f + (front ? -0.1f : 0.1f) * gLong + (left ? -0.1f : 0.1f) * gLat
                    + sec.Bump * MathF.Sin(2f * MathF.PI * at / sec.Wave)
                    + (i == 0 && at >= 600f && at < 608f ? 0.6f : 0f)
                    + (_kerb && left == (sec.Dir > 0) ? 0.03f * MathF.Sin(2f * MathF.PI * at) : 0f);   // inside wheels on the kerb
                _spring[w] = Math.Clamp(_spring[w], 0f, 1f);

                // Combined slip: over 1.4 the tyre slides; the fronts as the brakes bite, the outside
                // front at the limit of a corner, the driven rears on the way out of one, and
                // spinning off the line
                bool outsideFront = front && left == (_aLat < 0);
                _slip[w] = 0.1f + 1.2f * u + (front && _brake >= 0.95f && _brakeTime < 0.5f ? 0.25f : 0f) + (outsideFront && Math.Abs(_aLat) > 0.8f * Grip ? 0.25f : 0f)
                    + (!front && _k != 0 && _throttle >= 1f ? 0.45f : 0f);
                if (!front && _spin) _slip[w] = 2f;
                _wheel[w] = _v / WheelRadius * (!front && _spin ? 1.3f : 1f);
            }
            if (_locked) { _wheel[0] = 0f; _slip[0] = 1.5f; }
        }

        byte[] Datagram()
        {
            bool horizon = _game == "FH4" || _game == "FH5", fm8 = _game == "FM8";
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(1);                                          // race is on
            w.Write((uint)(_time * 1000f));
            w.Write(MaxRpm); w.Write(IdleRpm); w.Write(_rpm);
            w.Write(-_aLat); w.Write(0f); w.Write(_aLong);        // acceleration: x right, y up, z forward
            w.Write(-_aLat * 0.02f); w.Write(0f); w.Write(_v);    // velocity
            w.Write(0f); w.Write(_v * _k); w.Write(0f);           // angular velocity: pitch, yaw, roll
            w.Write(_heading); w.Write(-_aLong * 0.001f); w.Write(_aLat * 0.0015f);
            foreach (float f in _spring) w.Write(f);
            for (int i = 0; i < 4; i++) w.Write(i == 0 && _locked ? -1f : i >= 2 && _spin ? 0.3f : 0.02f * _throttle);  // slip ratio
            foreach (float f in _wheel) w.Write(f);
            for (int i = 0; i < 4; i++) w.Write(_kerb && (i % 2 == 0) == (_k > 0) ? 1 : 0);    // inside wheels on the kerb
            for (int i = 0; i < 4; i++) w.Write(0f);                                          // puddles
            for (int i = 0; i < 4; i++) w.Write(_kerb ? 0.5f : 0f);                           // surface rumble
            for (int i = 0; i < 4; i++) w.Write(Math.Abs(_aLat) / Grip * 0.8f);              // slip angle
            foreach (float f in _slip) w.Write(f);
            foreach (float f in _spring) w.Write(f * 0.12f);                                  // travel in metres
            w.Write(_carID); w.Write(3); w.Write(780); w.Write(1); w.Write(8);              // class A, PI 780, RWD, 8 cylinders
            if (horizon) w.Write(new byte[12]);
            w.Write(_x); w.Write(0f); w.Write(_z);
            w.Write(_v);
            float torque = _throttle * Torque(_rpm);
            w.Write(torque * _rpm * 2f * MathF.PI / 60f); w.Write(torque);                  // power (W), torque (Nm)
            for (int i = 0; i < 4; i++) w.Write(180f + 40f * Math.Abs(_aLat) / Grip);        // tyre temperature (°F)
            w.Write(0f); w.Write(1f - _distance / 200000f);                                  // boost, fuel
            w.Write(_distance); w.Write(_bestLap); w.Write(LastLapTime); w.Write(_lapTime); w.Write(_time);
            w.Write((ushort)Laps); w.Write((byte)1);
            w.Write((byte)(_throttle * 255f)); w.Write((byte)(_brake * 255f)); w.Write((byte)0); w.Write((byte)0);
            w.Write((byte)_gear); w.Write((sbyte)(Math.Clamp(-_k * 30f, -1f, 1f) * 127f)); w.Write((sbyte)0); w.Write((sbyte)0);
            if (horizon) w.Write((byte)0);
            if (fm8)
            {
                for (int i = 0; i < 4; i++) w.Write(1f - _distance / 100000f);               // tyre wear
                w.Write(860);                                                                // track
            }
            return ms.ToArray();
        }
    }
}
