namespace Zalrafen.Kernel.Sys
{
}
