/*
 * Three possible outcomes, Cancel, Open and New, with the default values 0 to 2.
 */
namespace Zalrafen.Designer
{
  internal enum ProjectBrowserResult
  {
    Cancel,

    Open,

    New,
  }
}
