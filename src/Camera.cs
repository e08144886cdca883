using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

using SynapseGaming.LightingSystem.Rendering;
using SynapseGaming.LightingSystem.Core;

namespace BlockSlider
{
    /// <summary>
	/// Simple camera class that supports both  the following features:
	/// 1) Spacing smoothing that eases camera to target view/eye positions
	/// Handle one or the other movement.
	/// </summary>
    public class Camera : GObject
    {
        #region Declarations

        // different modes for the camera
        public enum CameraMode : int
        {
            Orbit,
            Manual,
            Debug
        }

        // camera "look at" coordinates
        // these represent where we are looking in world space
        Vector3 lookAt;
        Vector3 eye;

        // destination coordinates
        // these represent where we are going to successively interpolate "look at" to.
        Vector3 eyeTarget, lookTarget;

        // world offset
        // this represents the "base" distance from target to camera
        // all translations re this point
        Vector3 camOffset;

        Matrix projection, view;

        float fov;

        // determines how we handle camera updating
        CameraMode camMode;

        // how fast the camera moves when very close to the destination
        // doesn't take into account the speedEasing variable!
        float camMinSpeed;

        float camSpringSpeed;

        // the distance at which the camera is considered to be "at" the destination
        float camSnapDistance;

        float camZoomInFactor;
        float camZoomOutFactor;

        // Surround sound audio
        AudioListener ear;

        // for updating projection matrix
        float height, width;

        #endregion

        #region Properties
        public Vector3 Eye
        {
            get { return this.eye; }
            set { this.eye = value; }
        }
        public Vector3 LookAt
        {
            get { return this.lookAt; }
            set { this.lookAt = value; }
        }
        public Matrix Projection
        {
            get { return this.projection; }
        }
        public Matrix View
        {
            get { return this.view; }
            set { this.view = value; }
        }
        public float CamSpringSpeed
        {
            get { return this.camSpringSpeed; }
            set { camSpringSpeed = value; }
        }
        public AudioListener Ear { get { return ear; } set { ear = value; } }
        public CameraMode CamMode { get { return camMode; } set { camMode = value; } }
        public float Fov { get { return fov; } set { fov = value; } }
        #endregion

        #region Constructor
        public Camera()
            : base()
        {
            fov = 45;
            camMode = CameraMode.Orbit;
            camMinSpeed = 0.01f;
            camSpringSpeed = 0.06f;
            camSnapDistance = 0.02f;
            camZoomInFactor = 0.5f;
            camZoomOutFactor = 2f;
            // The eye sits 16 above and 12 along +Z from the point it looks at. All Offset setters
            // add this value.
            camOffset = new Vector3(0f, 16f, 12f);

            // Width and height are read once here, so later back buffer size changes do not reach
            // the projection.
            height = BlockSlider.RenderManager.GraphicsDeviceManager.PreferredBackBufferHeight;
            width = BlockSlider.RenderManager.GraphicsDeviceManager.PreferredBackBufferWidth;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sets current "look at" position
        /// and destination position as well.
        /// </summary>
        /// <param name="target">new coords.</param>
        public void SetLookPosition(Vector3 target)
        {
            this.lookAt = target;
            this.lookTarget = this.lookAt;
        }
        public void SetLookPosition(GObject targetObject)
        {
            this.lookAt = targetObject.RenderPosition;
            this.lookTarget = this.lookAt;
        }
        public void SetLookTarget(Vector3 target)
        {
            this.lookTarget = target;
        }
        public void SetLookTarget(GObject targetObject)
        {
            this.lookTarget = targetObject.RenderPosition;
        }

        /// <summary>
        /// Sets current eye position
        /// and dest pos as well.
        /// </summary>
        /// <param name="target">new coords</param>
        public void SetEyePosition(Vector3 target)
        {
            this.eye = target;
            this.eyeTarget = this.eye;
        }
        public void SetEyePosition(GObject targetObject)
        {
            this.eye = targetObject.RenderPosition;
            this.eyeTarget = this.eye;
        }
        public void SetEyePositionOffset(Vector3 target)
        {
            this.eye = target + camOffset;
            this.eyeTarget = this.eye;
        }
        public void SetEyePositionOffset(GObject targetObject)
        {
            this.eye = targetObject.RenderPosition + camOffset;
            this.eyeTarget = this.eye;
        }

        /// <summary>
        /// Sets dest pos of eye
        /// </summary>
        /// <param name="target">new coords</param>
        public void SetEyeTarget(Vector3 target)
        {
            this.eyeTarget = target;
        }
        public void SetEyeTarget(GObject targetObject)
        {
            this.eyeTarget = targetObject.RenderPosition;
        }
        public void SetEyeTargetOffset(Vector3 target)
        {
            this.eyeTarget = target + camOffset;
        }
        public void SetEyeTargetOffset(GObject targetObject)
        {
            this.eyeTarget = targetObject.RenderPosition + camOffset;
        }

        /// <summary>
        /// X moves 8 units per unit of input and Z moves 6, with Z inverted. For example, Pan(1, 1)
        /// moves the look target +8 X and -6 Z. The eye target follows at camOffset.
        /// </summary>
        public void Pan(float x, float z)
        {
            this.lookTarget.X += x * 8;
            this.lookTarget.Z -= z * 6;
            SetEyeTargetOffset(lookTarget);
        }

        /// <summary>
        /// Negative factors zoom out and positive ones zoom in. With -0.5, the look target moves
        /// halfway toward levelCentre and the eye offset becomes (0, 32, 12.1). With 0.5, the
        /// offset becomes (0, 12, 9). A positive factor of 2 puts the eye target on the look
        /// target.
        /// </summary>
        public void Zoom(float zoomFactor, Vector3 levelCentre)
        {
            if (zoomFactor < 0)
            {
                this.lookTarget += (lookTarget - levelCentre) * zoomFactor;
                SetEyeTargetOffset(lookTarget - zoomFactor * camZoomOutFactor * camOffset);
                eyeTarget.Z += (zoomFactor * camZoomOutFactor * camOffset.Z + 0.1f);
            }
            else
            {
                SetEyeTargetOffset(lookTarget - zoomFactor * camZoomInFactor * camOffset);
            }
        }

        /// <summary>
        /// This snaps at once, because both position and target are set. The eye sits on a
        /// horizontal circle of radius 15, 15 units above origin.
        /// </summary>
        public void Orbit(Vector3 origin,float angle)
        {
            SetLookPosition(origin);
            SetEyePosition(new Vector3(origin.X + 15*(float)Math.Cos(angle), origin.Y + 15, origin.Z+15*(float)Math.Sin(angle)));
        }
        public void Orbit(GObject originObject, float angle)
        {
            Orbit(originObject.RenderPosition, angle);
        }

        /// <summary>
        /// Same circle as Orbit, but only the targets are set, so the camera eases there over later
        /// Updates.
        /// </summary>
        public void OrbitTransition(Vector3 origin, float angle)
        {
            angle = MathHelper.WrapAngle(angle); 
            SetLookTarget(origin);
            SetEyeTarget(new Vector3(origin.X + 15 * (float)Math.Cos(angle), origin.Y + 15, origin.Z + 15 * (float)Math.Sin(angle)));
        }

        public void OrbitTransition(GObject originObject, float angle)
        {
            OrbitTransition(originObject.RenderPosition, angle);
        }

        /// <summary>
        /// Interpolates between position and target to make
        /// a smooth transition.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        private Vector3 SmoothMove(Vector3 position, Vector3 target)
        {
            // Snapping inside camSnapDistance gives exact equality, which stops the movement check
            // in Update. It also keeps the division below away from a zero length.
            if ((position - target).Length() < camSnapDistance)
            {
                return target;
            }

            Vector3 temp = Vector3.Zero;

            temp = target - position;
            // Each step covers 6% of the gap plus a fixed 0.01 along it, so a gap of 1 shrinks by
            // 0.07. The fixed part means the camera reaches the snap distance instead of
            // approaching it forever. With these defaults a step never overshoots, but a spring
            // speed near 1 would.
            position += (temp * camSpringSpeed) + ((temp / temp.Length()) * camMinSpeed);
            return position;
        }

        /// <summary>
        /// Updates the camera, including projections and view matrices etc.
        /// This must be called before the game has a chance to render.
        /// </summary>
        public override void Update(GameTime gameTime)
        {

            // Movement is per call and is not scaled by elapsed time, so easing speed follows the
            // frame rate.
            if (eye != eyeTarget || lookAt != lookTarget)
            {
                if (camMode == CameraMode.Orbit)
                {
                    lookAt = SmoothMove(lookAt, lookTarget);
                    eye = SmoothMove(eye, eyeTarget);
                }
                // see if we should auto move the camera (smoothed)
                else if (camMode == CameraMode.Manual)
                {
                    lookAt = SmoothMove(lookAt, lookTarget);
                    eye = SmoothMove(eye, eyeTarget);
                    // In Manual mode the eye's X is locked to the just-smoothed look X, so the eye
                    // target's X has no effect.
                    eye.X = LookAt.X;
                }
            }

            // In Debug mode the view is left as last assigned through the View property.
            if (camMode != CameraMode.Debug)
            {
                // this updates the camera view given the current settings
                view = Matrix.Identity;
                view = Matrix.CreateLookAt(eye, lookAt, Vector3.UnitY);
            }

            // this updates the camera projection matrix, which accounts
            // for the ratio of the dispaly space (for aspect ratio changes)
            projection = Matrix.Identity;
            // fov is in degrees. The near plane is 0.1 and the far plane is 1000.
            projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(fov),
                width / height, 0.1f, 1000f);

            // Update surround sound position
            ear.Position = eye;
            // The inverse of the view is the camera's world transform, so its Up and Forward give
            // the listener's orientation.
            Matrix world = Matrix.Invert(view);
            ear.Up = world.Up;
            ear.Forward = world.Forward;
        }
        #endregion
    }
}
