namespace Zalrafen.Kernel.Sys { public class VMacro {} }
