// Stand-in for the engine's Rigidbody: a plain holder of its settings and velocities (no simulation);
// MovePosition/MoveRotation move the transform, AddForce changes the stored velocity.
namespace UnityEngine;

public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
[System.Flags]
public enum RigidbodyConstraints
{
    None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32,
    FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
}

public class Rigidbody : Component
{
    public float mass { get; set; } = 1f;
    public float linearDamping { get; set; }
    public float angularDamping { get; set; } = 0.05f;
    public float drag { get => linearDamping; set => linearDamping = value; }
    public float angularDrag { get => angularDamping; set => angularDamping = value; }
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public bool detectCollisions { get; set; } = true;
    public bool freezeRotation { get; set; }
    public Vector3 linearVelocity { get; set; }
    public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
    public Vector3 angularVelocity { get; set; }
    public Vector3 centerOfMass { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    public CollisionDetectionMode collisionDetectionMode { get; set; }
    public RigidbodyConstraints constraints { get; set; }
    public float maxAngularVelocity { get; set; } = 7f;
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    public void MovePosition(Vector3 position) => transform.position = position;
    public void MoveRotation(Quaternion rot) => transform.rotation = rot;

    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic) return;
        float dt = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
        linearVelocity += mode switch
        {
            ForceMode.Force => force * (dt / m),
            ForceMode.Acceleration => force * dt,
            ForceMode.Impulse => force / m,
            _ => force,
        };
    }
    public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += torque * (mode == ForceMode.Force || mode == ForceMode.Acceleration ? Time.fixedDeltaTime : 1f); }

    bool sleeping;
    public void Sleep() => sleeping = true;
    public void WakeUp() => sleeping = false;
    public bool IsSleeping() => sleeping;
}
