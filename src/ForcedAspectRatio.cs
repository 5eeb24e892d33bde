using UnityEngine;

/***************************************
 *  https://docs.unity3d.com/560/Documentation/ScriptReference/Camera-rect.html
 *  ***********************/
// Attach this script to a camera on a scene.
// The script will work like a curtain, cutting the regions 
// that lay outside of specified aspect ratio.
[RequireComponent(typeof(Camera))]
public class ForcedAspectRatio : MonoBehaviour
{
    void Start()
    {
        SetupCameraViewport();
    }

    private void SetupCameraViewport()
    {
        // set the desired aspect ratio (the values in this example are
        // hard-coded for 16:9, but you could make them into public
        // variables instead so you can set them at design time)
        float targetaspect = 16.0f / 9.0f;

        // Window aspect as a fraction of 16:9. For example, 4:3 gives 1.333/1.778 = 0.75.
        float scaleheight = ((float)Screen.width / Screen.height) / targetaspect;

        Camera camera = GetComponent<Camera>();

        SetupCameraViewport(camera, scaleheight);
    }
    
    private void SetupCameraViewport(Camera camera, float scaleheight)
    {

        // A window narrower than 16:9 keeps full width and gets bars above and below. At 0.75 the
        // height is 0.75 and y is 0.125.
        if (scaleheight < 1.0f)
        {
            Rect rect = camera.rect;

            rect.width = 1.0f;
            rect.height = scaleheight;
            rect.x = 0;
            rect.y = (1.0f - scaleheight) / 2.0f;

            camera.rect = rect;
        }
        else
        {
            // add pillarbox
            float scalewidth = 1.0f / scaleheight;

            Rect rect = camera.rect;

            rect.width = scalewidth;
            rect.height = 1.0f;
            rect.x = (1.0f - scalewidth) / 2.0f;
            rect.y = 0;

            camera.rect = rect;
        }
    }
}
