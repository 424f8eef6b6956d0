/*
 * Draws many copies of one mesh with a single GPU indirect instanced call, placing them from a
 * position buffer filled here. The constructor creates the 20-byte argument buffer and runs
 * UpdateBuffers, which fills random positions and the draw arguments. Update then submits the
 * draw, and OnDisable releases both buffers.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Game.Terrain
{
	public class TreesDrawer
	{
		public int instanceCount = 100000;

		public Mesh instanceMesh;

		public Material instanceMaterial;

		public int subMeshIndex;

		private int cachedInstanceCount = -1;

		private int cachedSubMeshIndex = -1;

		private ComputeBuffer positionBuffer;

		private ComputeBuffer argsBuffer;

		/// <summary>
		/// Indirect draw arguments are index count, instance count, start index, base vertex and
		/// start instance; the last one stays 0.
		/// </summary>
		private uint[] args = new uint[5];

		public TreesDrawer(Mesh instanceMesh, Material instanceMaterial, ComputeBuffer positionBuffer)
		{
			this.instanceMesh = instanceMesh;
			this.instanceMaterial = instanceMaterial;
			this.positionBuffer = positionBuffer;
			this.argsBuffer = new ComputeBuffer(1, this.args.Length * 4, ComputeBufferType.IndirectArguments);
			this.UpdateBuffers();
		}

		public void Update()
		{
			// Submits the draw for the current frame only, so the instances appear only on frames
			// in which Update is called.
			Graphics.DrawMeshInstancedIndirect(this.instanceMesh, this.subMeshIndex, this.instanceMaterial, new Bounds(Vector3.zero, new Vector3(100f, 100f, 100f)), this.argsBuffer, 0, null, ShadowCastingMode.On, true, 0, null, LightProbeUsage.BlendProbes);
		}

		private void UpdateBuffers()
		{
			if (this.instanceMesh != null)
			{
				// Keeps the index valid for the mesh: with 3 submeshes, a value of 5 becomes 2.
				this.subMeshIndex = Mathf.Clamp(this.subMeshIndex, 0, this.instanceMesh.subMeshCount - 1);
			}
			if (this.positionBuffer != null)
			{
				// The buffer handed to the constructor is released here and replaced by one this
				// drawer creates.
				this.positionBuffer.Release();
			}
			// A stride of 16 bytes holds one Vector4 of four floats per instance.
			this.positionBuffer = new ComputeBuffer(this.instanceCount, 16);
			Vector4[] positions = new Vector4[this.instanceCount];
			for (int i = 0; i < this.instanceCount; i++)
			{
				// Places each instance on a ring around the origin, at a random angle up to 2π,
				// with a radius of 20 to 100 and a height of -2 to 2; the fourth component gets
				// 0.05 to 0.25.
				float angle = UnityEngine.Random.Range(0f, 6.28318548f);
				float radius = UnityEngine.Random.Range(20f, 100f);
				float y = UnityEngine.Random.Range(-2f, 2f);
				float z = UnityEngine.Random.Range(0.05f, 0.25f);
				positions[i] = new Vector4(Mathf.Sin(angle) * radius, y, Mathf.Cos(angle) * radius, z);
			}
			this.positionBuffer.SetData(positions);
			this.instanceMaterial.SetBuffer("positionBuffer", this.positionBuffer);
			if (this.instanceMesh != null)
			{
				this.args[0] = this.instanceMesh.GetIndexCount(this.subMeshIndex);
				this.args[1] = (uint)this.instanceCount;
				this.args[2] = this.instanceMesh.GetIndexStart(this.subMeshIndex);
				this.args[3] = this.instanceMesh.GetBaseVertex(this.subMeshIndex);
			}
			else
			{
				// Without a mesh, every argument is zeroed, so the indirect call draws nothing.
				this.args[0] = (this.args[1] = (this.args[2] = (this.args[3] = 0U)));
			}
			this.argsBuffer.SetData(this.args);
			this.cachedInstanceCount = this.instanceCount;
			this.cachedSubMeshIndex = this.subMeshIndex;
		}

		/// <summary>
		/// Releases both buffers. The drawer is no component, so the engine never calls this: its
		/// owner does when it discards the drawer, at its own destroy, and calls no Update after.
		/// </summary>
		public void OnDisable()
		{
			if (this.positionBuffer != null)
			{
				this.positionBuffer.Release();
			}
			this.positionBuffer = null;
			if (this.argsBuffer != null)
			{
				this.argsBuffer.Release();
			}
			this.argsBuffer = null;
		}
	}
}
