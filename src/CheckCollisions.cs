/*
 * Result records for a collision check: pairs of entity handles, each with a coordinate array.
 */
namespace CadCore;

public sealed record Collision(string Handle, string AgainstHandle, double[] At);
public sealed record CheckCollisionsResult(string Status, Collision[] Collisions);
