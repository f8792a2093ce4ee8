namespace Hati.Anim
{
    /// <summary>
    /// Damped oscillator: X is pulled toward a target, V is its speed.
    /// </summary>
    internal struct Spring
    {
        public float X, V;

        // a = omega^2 (target - X) - 2 zeta omega V. The speed is stepped first and the new speed
        // moves X, which keeps it stable for dt up to 0.05 with omega up to 16.
        public void Step(float target, float omega, float zeta, float dt)
        {
            float a = omega * omega * (target - X) - 2f * zeta * omega * V;
            V += a * dt;
            X += V * dt;
        }
    }
}
