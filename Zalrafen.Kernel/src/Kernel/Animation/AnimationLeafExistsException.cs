/*
 * Animation exception raised with the fixed message "channel-leaf already exists".
 */
namespace Zalrafen.Kernel.Animation {

public class AnimationLeafExistsException : AnimationException {
    
    public
    AnimationLeafExistsException () : base ("channel-leaf already exists") {
    }
    
}

}
