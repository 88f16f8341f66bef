// Stand-in for the CurvedUI package the game ships: bends a graphic's vertices onto a cylinder around its canvas.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CurvedUI
{
    public class CurvedUISettings : MonoBehaviour
    {
        // Degrees of cylinder the canvas width covers; 0 is flat.
        public int Angle { get; set; } = 90;
    }

    public class CurvedUIVertexEffect : MonoBehaviour, IVertexEffect
    {
        CurvedUISettings mySettings;
        Graphic myGraphic;
        Matrix4x4 CanvasToWorld, CanvasToLocal, MyToWorld, MyToLocal;

        public bool CurvingRequired { get; set; } = true;

        internal override void OnAdded()
        {
            myGraphic = GetComponent<Graphic>();
            myGraphic?.SetVerticesDirty();
        }

        void IVertexEffect.Modify(List<UIVertex> vertices)
        {
            if (myGraphic == null) myGraphic = GetComponent<Graphic>();
            if (mySettings == null) mySettings = GetComponentInParent<CurvedUISettings>(true);
            if (mySettings == null || !enabled) return;
            MyToWorld = transform.localToWorldMatrix;
            MyToLocal = transform.worldToLocalMatrix;
            CanvasToWorld = mySettings.transform.localToWorldMatrix;
            CanvasToLocal = mySettings.transform.worldToLocalMatrix;
            Vector2 canvasSize = mySettings.transform is RectTransform rt ? rt.rect.size : Vector2.one;
            float angle = mySettings.Angle, radius = angle == 0f ? 0f : canvasSize.x / (angle * Mathf.Deg2Rad);
            for (int i = 0; i < vertices.Count; i++) vertices[i] = CurveVertex(vertices[i], angle, radius, canvasSize);
            CurvingRequired = false;
        }

        // Canvas x becomes an arc of the cylinder: x = r sin(x / r), z pushed back by r (1 - cos(x / r)).
        UIVertex CurveVertex(UIVertex input, float cylinder_angle, float radius, Vector2 canvasSize)
        {
            if (cylinder_angle == 0f || radius == 0f) return input;
            Vector3 p = CanvasToLocal.MultiplyPoint3x4(MyToWorld.MultiplyPoint3x4(input.position));
            float theta = p.x / radius;
            p = new Vector3(Mathf.Sin(theta) * radius, p.y, p.z + radius * (1f - Mathf.Cos(theta)));
            input.position = MyToLocal.MultiplyPoint3x4(CanvasToWorld.MultiplyPoint3x4(p));
            return input;
        }
    }

    public class CurvedUITMP : MonoBehaviour
    {
        bool Dirty = true;

        void LateUpdate() { if (Dirty) TryUpdateCurvedTextMesh(false, false); }

        // Rebuilds the text mesh through the vertex effect when dirty or forced.
        void TryUpdateCurvedTextMesh(bool force, bool updateEffect)
        {
            if (!Dirty && !force) return;
            var effect = GetComponent<CurvedUIVertexEffect>();
            if (effect != null) effect.CurvingRequired = true;
            GetComponent<TMP_Text>()?.ForceMeshUpdate(true);
            Dirty = false;
        }
    }
}
