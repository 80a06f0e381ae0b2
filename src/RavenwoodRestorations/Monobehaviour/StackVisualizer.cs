/*
 * Shows more of a stack's models as its container fills and keeps a box collider wrapped around
 * what is shown. Awake fills the threshold list from children of New when none was assigned, then
 * caches each model's mesh bounds in the collider's local space, and only then starts polling
 * every 3 seconds. Each poll toggles models against the inventory's used-slot percentage and
 * resizes the collider to the union of the cached bounds of active models.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RavenwoodRestorations.Monobehaviour;

public class StackVisualizer : MonoBehaviour {
  [Serializable]
  public class LoadData {
    public GameObject m_gameobject = null!;
    public float m_minPercentage;
  }

  public List<LoadData> m_loadVis = new();
  public Container m_container = null!;
  public ZNetView m_nview = null!;
  public BoxCollider m_collider = null!;

  /// <summary>Per-visual local-space AABB, cached at Awake.</summary>
  private Bounds[] m_unitBounds = null!;

  /// <summary>Pre-extracts LoadVis from ./New children in Awake, registers 3s repeat refresh.</summary>
  public void Awake() {
    m_nview = GetComponent<ZNetView>();

    // Without a ZDO the component disables itself and polling is never scheduled.
    if (m_nview.GetZDO() == null) {
      enabled = false;
      return;
    }

    if (m_loadVis.Count == 0) {
      var parent = transform.Find("New");
      if (parent != null) {
        int childCount = parent.childCount;
        int index = 0;
        foreach (Transform child in parent) {
          // Linear spread 0..100% across the visuals.
          float pct = childCount > 1 ? index * 100f / (childCount - 1) : 0f;
          // Example: five children get thresholds 0, 25, 50, 75 and 100, so the first model shows
          // even on an empty container and the last only when every slot is used.
          var entry = new LoadData { m_gameobject = child.gameObject, m_minPercentage = pct };
          m_loadVis.Add(entry);
          index++;
        }
      }
    }

    // Bounds must be cached after m_loadVis is filled, since the cache array is sized from it;
    // later moves of models or the collider are not reflected.
    CacheUnitBounds();
    InvokeRepeating(nameof(UpdateLoadVisualization), 0f, 3f);
  }

  /// <summary>Activates only the visuals whose m_minPercentage the inventory load crosses, then refits the collider.</summary>
  public void UpdateLoadVisualization() {
    if (m_container == null || m_loadVis == null || m_loadVis.Count == 0) { return; }

    float percentage = m_container.GetInventory().SlotsUsedPercentage();
    foreach (LoadData? visual in m_loadVis) {
      if (visual?.m_gameobject != null) {
        // The comparison is >=, so a model is shown exactly when the percentage reaches its
        // threshold.
        visual.m_gameobject.SetActive(percentage >= visual.m_minPercentage);
      }
    }

    FitColliderToVisible();
  }

  /// <summary>Computes each visual's renderer-only AABB and caches it in collider-local space.</summary>
  private void CacheUnitBounds() {
    if (m_collider == null) { return; }

    // Entries with no mesh keep a default zero-size Bounds, which FitColliderToVisible treats as
    // "no bounds" and skips.
    m_unitBounds = new Bounds[m_loadVis.Count];
    Matrix4x4 colliderInv = m_collider.transform.worldToLocalMatrix;

    for (int i = 0; i < m_loadVis.Count; i++) {
      GameObject? go = m_loadVis[i]?.m_gameobject;
      if (go == null) { continue; }

      bool any = false;
      Bounds combined = new();
      foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true)) {
        if (mf.sharedMesh == null) { continue; }

        // Combines mesh-local to world with world to collider-local, so all cached boxes share the
        // collider's frame.
        Matrix4x4 localToCollider = colliderInv * mf.transform.localToWorldMatrix;
        Bounds t = TransformBounds(mf.sharedMesh.bounds, localToCollider);
        if (any) {
          combined.Encapsulate(t);
        } else {
          combined = t;
          any = true;
        }
      }

      if (any) { m_unitBounds[i] = combined; }
    }
  }

  /// <summary>Unions the bounds of all currently-active visuals and writes to the BoxCollider.</summary>
  private void FitColliderToVisible() {
    if (m_collider == null || m_unitBounds == null) { return; }

    bool any = false;
    Bounds combined = new();
    for (int i = 0; i < m_loadVis.Count && i < m_unitBounds.Length; i++) {
      GameObject? go = m_loadVis[i]?.m_gameobject;
      if (go == null || !go.activeSelf) { continue; }
      if (m_unitBounds[i].size == Vector3.zero) { continue; }
      if (any) { combined.Encapsulate(m_unitBounds[i]); } else { combined = m_unitBounds[i]; any = true; }
    }

    // With no active model that has bounds, the collider keeps its previous center and size.
    if (!any) { return; }
    // Skips the write when nothing changed, so an idle poll leaves the collider untouched.
    if (m_collider.center == combined.center && m_collider.size == combined.size) { return; }

    m_collider.center = combined.center;
    m_collider.size = combined.size;
  }

  /// <summary>Transforms an AABB by a matrix and returns the enclosing AABB.</summary>
  private static Bounds TransformBounds(Bounds b, Matrix4x4 m) {
    Vector3 newCenter = m.MultiplyPoint3x4(b.center);
    Vector3 extents = b.extents;
    // Each half-extent axis is mapped through the matrix and the absolute components are summed;
    // example: a 90° Y rotation of extents (1,0,2) gives axisX (0,0,-1) and axisZ (2,0,0), so new
    // extents are (2,0,1).
    Vector3 axisX = m.MultiplyVector(new Vector3(extents.x, 0f, 0f));
    Vector3 axisY = m.MultiplyVector(new Vector3(0f, extents.y, 0f));
    Vector3 axisZ = m.MultiplyVector(new Vector3(0f, 0f, extents.z));
    Vector3 newExtents = new Vector3(
      Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x) + Mathf.Abs(axisZ.x),
      Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y) + Mathf.Abs(axisZ.y),
      Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z) + Mathf.Abs(axisZ.z));
    // Bounds takes a full size, hence the doubled extents.
    return new Bounds(newCenter, newExtents * 2f);
  }
}
