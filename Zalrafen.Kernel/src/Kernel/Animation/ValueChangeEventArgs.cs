/*
 * Carries the proposed new value of a change, which handlers can refuse through the inherited
 * Cancel flag.
 */
namespace Zalrafen.Kernel.Animation {

public class ValueChangeEventArgs : System.ComponentModel.CancelEventArgs {

    private object newValue;
    
    public
    ValueChangeEventArgs (object newValue) {
        this.newValue = newValue;
    }

    public object NewValue {
        get {
            return newValue;
        }
    }

}
}
