/*
 * Lets a UI object be grabbed and thrown with the pointer. Pointer down stops the body and makes
 * it kinematic. While it is held, Update pins the object to the mouse and records the mouse
 * position each frame. Pointer up returns the body to dynamic physics and applies an impulse and
 * spin from the last recorded mouse movement. An object that falls far below its parent is
 * destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

namespace EasterEggs
{
    public abstract class PhysicsObjectBase : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [SerializeField] protected RectTransform rect;
        [SerializeField] protected Rigidbody2D rb;

        protected bool isHeld;
        /// <summary>
        /// Mouse position from the most recent Update while held; OnRelease measures the throw from
        /// this point.
        /// </summary>
        protected Vector2 lastPos;
        protected float startClickTime;

        protected const float throwForce = 30f;
        protected const float torqueForce = 200f;

        public void OnPointerDown(PointerEventData eventData)
        {
            isHeld = true;
            startClickTime = Time.time;
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
            // Kinematic, so gravity and collisions don't move it while it is dragged; full
            // kinematic contacts keep collisions with other bodies reported.
            rb.isKinematic = true;
            rb.useFullKinematicContacts = true;
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            isHeld = false;
            rb.isKinematic = false;
            OnRelease();
        }

        protected virtual void OnRelease()
        {
            Vector2 currentPos = Input.mousePosition;
            Vector2 moveDir = (currentPos - lastPos);

            float directionalInput = currentPos.x - lastPos.x;

            rb.AddForce(moveDir * throwForce, ForceMode2D.Impulse);
            // Example: a final mouse step of (5, 2) pixels gives an impulse of (150, 60) and a
            // torque of -1000, so the spin's sign is opposite to the horizontal drag.
            rb.AddTorque(-(directionalInput * torqueForce), ForceMode2D.Impulse);
        }

        protected virtual void Update()
        {
            if (rect.transform.localPosition.y < -4000f)
            {
                Destroy(gameObject);
                return;
            }

            if (isHeld)
            {
                transform.position = Input.mousePosition;
                lastPos = Input.mousePosition;
            }
        }
    }
}
