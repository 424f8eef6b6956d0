/*
 * Computes speed and distance figures for traffic agents from their IObstacle properties: a
 * car-following acceleration against the obstacle ahead, and closed-form distances and speeds for
 * speeding up or braking at constant rates. Most overloads read the car's current velocity and
 * limits, then hand off to the float-only VelocityChangeDistance or the full
 * MaximumVelocityForDistance. Speeding up uses maxAcceleration, voluntary slowing uses
 * comfortDeceleration, and hard braking uses maxDeceleration. A shared read-only obstacle at
 * float.MaxValue and a factory for mutable obstacles let callers feed arbitrary positions into
 * Acceleration.
 */
using UnityEngine;

namespace TrafficSystem
{
    public static class IntelligentDriver
    {
        /// <summary>
        /// Returns scale × (1 − free-road term − (desired gap / actual gap)²), floored at
        /// −maxDeceleration; e.g. speed 10 under a limit of 20 with a far-away obstacle gives about
        /// 1 − 0.0039 − 0 ≈ 0.996 of maxAcceleration.
        /// </summary>
        public static float Acceleration(IObstacle car, IObstacle obstacle, float safe_time_headway, float minimum_spacing)
        {
            float a = car.length;
            float b = car.maxAllowedVelocity;
            float c = 8f; // accelerationProxmityExponent
            // Bumper-to-bumper gap, since positions are centres; it is clamped at zero, so for
            // overlapping cars with a positive desired gap the ratio below becomes infinite and
            // the result clamps to −maxDeceleration.
            float d = Mathf.Clamp(obstacle.position - car.position - obstacle.length/2 - a/2, 0, float.MaxValue);
            float e = car.velocity - obstacle.velocity;
            // Desired gap: minimum spacing plus headway distance plus a term growing with the
            // closing speed e; the dynamic part is kept at or above zero, so a faster leader never
            // shrinks the gap below minimum_spacing.
            float f = minimum_spacing + Mathf.Max(0, car.velocity * safe_time_headway + (car.velocity * e) / (2 * Mathf.Sqrt(car.maxAcceleration * car.comfortDeceleration)));

            bool g = car.velocity > car.maxAllowedVelocity;
            // Above the limit the free-road term becomes linear and is capped at 2; e.g. speed 22
            // with limit 20 gives 1.1, so k ≈ −0.1 × comfortDeceleration minus the gap term, a
            // gentle slowdown.
            float h = g ? Mathf.Clamp(car.velocity / b, 0, 2) : Mathf.Pow(car.velocity / b, c);
            float i = f / d;
            // An over-speed car with more than 1.5 of its own lengths of gap scales by
            // comfortDeceleration instead of maxAcceleration.
            float j = g && d > a * 1.5f ? car.comfortDeceleration : car.maxAcceleration;
            float k = j * (1 - h - i*i);
            return Mathf.Max(-car.maxDeceleration, k);
        }        

        public static float Deacceleration(IObstacle car, float desiredVelocity)
        {
            // Positive when the car is faster than desiredVelocity, giving the speed still to be
            // shed.
            return car.velocity - desiredVelocity;
        }

        public static float MinimumBreakingDistance(IObstacle car)
        {
            // v² / (2 × maxDeceleration); e.g. speed 20 with maxDeceleration 8 needs 25.
            return (car.velocity * car.velocity) / (2.0f * car.maxDeceleration);
        }

        public static float MinimumComfortBreakingDistance(IObstacle car)
        {
            // Braking to a standstill at comfortDeceleration; a car already at zero speed gets 0.
            return VelocityChangeDistance(car, car.velocity, 0f );
        }

        public static float MinimumComfortBreakingDistanceFromMaxVelocity(VehicleAgent vehicleAgent)
        {
            IObstacle obstacle = vehicleAgent;
            // Measured from the vehicle's maxVehicleVelocity rather than its current velocity.
            return VelocityChangeDistance(obstacle, vehicleAgent.maxVehicleVelocity, 0f);
        }
        
        public static float VelocityChangeDistance(IObstacle car, float desiredVelocity)
        {
            return VelocityChangeDistance(car, car.velocity, desiredVelocity);
        }

        public static float VelocityChangeDistance(IObstacle car, float startVelocity, float endVelocity) 
        {
            // Slowing down uses comfortDeceleration, otherwise maxAcceleration; equal speeds give
            // zero distance either way.
            float a = startVelocity > endVelocity ? car.comfortDeceleration : car.maxAcceleration;
            return VelocityChangeDistance(startVelocity, endVelocity, a);
        }

        public static float VelocityChangeDistance(float startVelocity, float endVelocity, float acceleration)
        {
            // The absolute value makes speeding up and slowing down both positive; e.g. from 20 to
            // 10 at rate 3 gives |100 − 400| / 6 = 50.
            return Mathf.Abs((endVelocity * endVelocity - startVelocity * startVelocity) / (2.0f * acceleration));
        }

        public static float VelocityForDistanceDelta(IObstacle car, float distanceDelta)
        {
            return VelocityForDistanceDelta(car, car.velocity, distanceDelta);
        }

        public static float VelocityForDistanceDelta(IObstacle car, float startVelocity, float distanceDelta)
        {
            // Speed after covering distanceDelta at maxAcceleration, capped at maxAllowedVelocity.
            return Mathf.Min(Mathf.Sqrt(2 * distanceDelta * car.maxAcceleration + startVelocity * startVelocity), car.maxAllowedVelocity);
        }

        public static float MaximumVelocityForDistance(IObstacle car, float endVelocity, float distance)
        {
            return MaximumVelocityForDistance(car, car.velocity, car.maxAllowedVelocity, endVelocity, distance);
        }

        /// <summary>
        /// Peak speed reachable by accelerating at maxAcceleration from startVelocity and then
        /// braking at comfortDeceleration down to endVelocity within distance, capped at
        /// maxVelocity.
        /// </summary>
        public static float MaximumVelocityForDistance(IObstacle car, float startVelocity, float maxVelocity, float endVelocity, float distance)
        {
            float squareMaxVelocity;

            // When the target equals the cap no braking phase is needed, so the whole distance is
            // spent accelerating.
            if (maxVelocity == endVelocity)
            {
                squareMaxVelocity = 2 * car.maxAcceleration * distance + startVelocity * startVelocity;
            }
            else
            {
                float a = -car.comfortDeceleration;
                // Solves acceleration distance plus braking distance = distance for the squared
                // peak; e.g. both rates 2, start and end 0, distance 100 gives 200, a peak of
                // about 14.1 with 50 spent on each phase.
                squareMaxVelocity = (2 * car.maxAcceleration * a * distance - endVelocity * endVelocity * car.maxAcceleration + startVelocity * startVelocity * a) / (a - car.maxAcceleration);
            }

            return Mathf.Min(maxVelocity, Mathf.Sqrt(squareMaxVelocity));
        }

        /// <summary>
        /// Its setters ignore writes, so this one shared instance cannot be moved; with position
        /// and velocity at float.MaxValue the gap is huge and the closing term drops out, so
        /// Acceleration behaves as on an open road.
        /// </summary>
        public static IObstacle FarAheadObstacle = new ReadOnlyObstacle(float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue, 0f);

        private class Obstacle : IObstacle
        {
            private float m_maxVelocity;
            private float m_position;
            private float m_velocity;
            private float m_acceleration;
            private float m_length;

            public float maxAllowedVelocity { get { return m_maxVelocity; }}
            public virtual float position { get { return m_position; } set { m_position = value; }}
            public virtual float velocity { get { return m_velocity; } set { m_velocity = value; }}
            public virtual float acceleration { get { return m_acceleration; } set { m_acceleration = value; }}
            public float maxAcceleration { get; protected set; }
            public float maxDeceleration { get; protected set; }
            public float comfortDeceleration { get; protected set; }
            public float lightTurnVelocityLimit { get; set; }
            public float mediumTurnVelocityLimit { get; set; }
            public float hardTurnVelocityLimit { get; set; }
            public float minimumSpacing { get; protected set; }
            public virtual float length { get { return m_length; } }

            public Obstacle(float maxVelocity, float position, float velocity, float acceleration, float length)
            {
                m_maxVelocity = maxVelocity;
                m_position = position;
                m_velocity = velocity;
                m_acceleration = acceleration;
                m_length = length;
            }
        }

        /// <summary>
        /// Obstacle whose position, velocity and acceleration setters discard the value.
        /// </summary>
        private class ReadOnlyObstacle : Obstacle
        {
            public override float velocity { get => base.velocity; set { } }
            public override float position { get => base.position; set { } }
            public override float acceleration { get => base.acceleration; set { } }

            public ReadOnlyObstacle(float maxVelocity, float position, float velocity, float acceleration, float length)
                :base (maxVelocity, position, velocity, acceleration, length)
            {

            }
        }

        /// <summary>
        /// Position comes first here, while the constructor takes maxVelocity first.
        /// </summary>
        public static IObstacle CreateObstacle(float position, float velocity, float maxVelocity, float acceleration = 0f, float length = 0f)
        {
            return new Obstacle(maxVelocity, position, velocity, acceleration, length);
        }

    }
}
