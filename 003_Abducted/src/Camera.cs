/*
 * Keeps a perspective camera's view and projection matrices, and a view frustum built from both.
 * The projection is rebuilt whenever zoom, split-screen mode or far plane changes. Each Update
 * rebuilds the view from position, target and Up, then refreshes the frustum from view times
 * projection. A projection change therefore reaches Frustum only after the next Update. A second,
 * very narrow frustum along the same view is built on demand by getAimFov.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace Abducted
{
    class Camera
    {

        /// <summary>
        /// Which screen split the projection is shaped for; the split field starts as None because
        /// None is the enum's zero value.
        /// </summary>
        private enum Split { None, Horizontal, Vertical };

        private Vector3 cameraPosition;
        private Vector3 cameraTarget;

        private Vector3 up = Vector3.Up;
        private Split split;
        /// <summary>
        /// Divides the field-of-view angle in most projections built below, so a zoom of 2 halves
        /// the angle and narrows the view; SetProjection turns 0 into 0.0001 before dividing.
        /// </summary>
        private float zoom = 1f;

        public float Zoom
        {
            get { return zoom; }
        }

        private Matrix view;
        private Matrix projection;

        private float aspectRatio;
        private float farDistancePlane;
        private GraphicsDevice graphics;

        /// <summary>
        /// Refreshed by Update from view times projection; it stays an identity frustum until the
        /// first Update.
        /// </summary>
        private BoundingFrustum frustum = new BoundingFrustum(Matrix.Identity);
        /// <summary>
        /// The same object is reused by every getAimFov call, so a caller holding it sees it change
        /// on the next call.
        /// </summary>
        private BoundingFrustum aim_frustum = new BoundingFrustum(Matrix.Identity);





        public float AspectRatio
        {
            get { return aspectRatio; }
            set { aspectRatio = value; }
        }

        public Vector3 CameraPosition
        {
            get { return cameraPosition; }
            set { cameraPosition = value; }
        }

        public Vector3 CameraTarget
        {
            get { return cameraTarget; }
            set { cameraTarget = value; }
        }

        public Vector3 Up
        {
            get { return up; }
            set { up = value; }
        }

        public Matrix View
        {
            get { return view; }
            set { view = value; }
        }

        public Matrix Projection
        {
            get { return projection; }
            set { projection = value; }
        }
        public float FarDistancePlane
        {
            get { return farDistancePlane; }
        }

        public BoundingFrustum Frustum
        {
            get { return frustum; }
        }

        public Camera(GraphicsDevice graphics, float farDistancePlane)
        {
            // Aspect ratio is sampled once here from the current viewport; later viewport changes
            // are picked up only by SetFarDistancePlane or the AspectRatio setter.
            aspectRatio = (float)graphics.Viewport.AspectRatio;
            this.graphics = graphics;
            this.farDistancePlane = farDistancePlane;
            projection = Matrix.CreatePerspectiveFieldOfView(0.9424779f / zoom, aspectRatio, 1f, this.farDistancePlane);
        }

        public Camera(GraphicsDevice graphics, float farDistancePlane, float scale)
        {
            aspectRatio = (float)graphics.Viewport.AspectRatio;
            this.graphics = graphics;
            this.farDistancePlane = farDistancePlane;
            // The field of view scales PiOver4 directly; zoom is still 1 here, so a scale of 2
            // gives PiOver2 radians.
            projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4 * scale / zoom, aspectRatio, 1f, this.farDistancePlane);
        }


        public Camera(GraphicsDevice graphics, float farDistancePlane, Vector3 up)
        {
            aspectRatio = (float)graphics.Viewport.AspectRatio;
            this.graphics = graphics;
            this.farDistancePlane = farDistancePlane;
            this.up = up;
            projection = Matrix.CreatePerspectiveFieldOfView(0.9424779f / zoom, aspectRatio, 1f, this.farDistancePlane);
        }

        public void SetFarDistancePlane(float distance, bool splitScreen)
        {
            this.farDistancePlane = distance;
            aspectRatio = (float)graphics.Viewport.AspectRatio;
            if (splitScreen)
            {
                // The split-screen branch halves the aspect ratio and divides by zoom; the
                // full-screen branch below uses the plain angle without zoom. Neither branch
                // changes the split field.
                projection = Matrix.CreatePerspectiveFieldOfView(0.9424779f / zoom, aspectRatio / 2, 1f, farDistancePlane);
            }
            else
            {
                projection = Matrix.CreatePerspectiveFieldOfView(0.9424779f, aspectRatio, 1f, farDistancePlane);
            }
        }

        public BoundingFrustum getAimFov()
        {
            // Pairs the last view from Update with a tiny square field of view, giving a thin cone
            // straight down the view direction.
            aim_frustum.Matrix = view
                * Matrix.CreatePerspectiveFieldOfView(0.0006283185f, 1.0f, 1f, farDistancePlane);
            return aim_frustum;
        }

        private void SetProjection(Split split)
        {
            if (zoom == 0)
                zoom = 0.0001f;
            switch (split)
            {
                case Split.None:
                    projection = Matrix.CreatePerspectiveFieldOfView(0.9424779f / zoom, aspectRatio, 1f, farDistancePlane);
                    break;
                case Split.Horizontal:
                    // Horizontal doubles the stored aspect ratio and uses nine tenths of PiOver4
                    // (about 0.707 rad at zoom 1); Vertical below halves it and uses eleven
                    // tenths.
                    projection = Matrix.CreatePerspectiveFieldOfView((float)MathHelper.PiOver4 * 9f / 10f / zoom, aspectRatio * 2, 1f, farDistancePlane);
                    break;
                case Split.Vertical:
                    projection = Matrix.CreatePerspectiveFieldOfView((float)MathHelper.PiOver4 * 11f / 10f / zoom, aspectRatio / 2f, 1f, farDistancePlane);
                    break;
            }
        }

        public void SetSplitScreen(int type)
        {
            if (type == 0)
            {
                // A type of 0 selects Vertical and any other value selects Horizontal; the
                // assignment inside the call also stores the mode, so SetZoom rebuilds with it.
                SetProjection(split = Split.Vertical);
            }
            else
            {
                SetProjection(split = Split.Horizontal);
            }
        }

        public void ClearSplitScreen()
        {
            SetProjection(split = Split.None);
        }

        public void SetZoom(float value)
        {
            zoom = value;
            // Rebuilds for the current split mode; the frustum still follows the old projection
            // until Update runs.
            SetProjection(split);
        }


        public void Update(Vector3 cameraPosition, Vector3 cameraTarget)
        {
            this.cameraPosition = cameraPosition;
            this.cameraTarget = cameraTarget;

            // Calculate the camera's view matrix.
            view = Matrix.CreateLookAt(cameraPosition, cameraTarget, Up);

            Matrix viewProjection = view * projection;
            // Multiplies view first, then projection, to map world space to clip space for culling
            // tests.
            frustum.Matrix = viewProjection;
        }
    }
}
