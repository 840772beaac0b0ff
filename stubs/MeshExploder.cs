// Stand-in for MeshExploder, a third-party effect that shatters a mesh (a renderer): Explode()
// prints one line naming the object that shatters.
using System;
using UnityEngine;

public class MeshExploder : MonoBehaviour
{
    public void Explode() => Console.WriteLine($"{name} shatters");
}
