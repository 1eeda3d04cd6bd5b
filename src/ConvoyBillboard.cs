/*
 * Copies the main camera's rotation onto this object every frame, so it faces the view.
 */
using UnityEngine;

[DefaultExecutionOrder(100)]                     // pull up after camera
public sealed class ConvoyBillboard : MonoBehaviour {
    private Camera lens;

    private void OnEnable() {
        lens = Camera.main;
    }

    private void LateUpdate() {
        // Rotation is skipped if no main camera was found at enable time or it was destroyed; a
        // later camera is only picked up on re-enable.
        if (lens) transform.rotation = lens.transform.rotation;
    }
}
