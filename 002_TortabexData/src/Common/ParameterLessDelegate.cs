namespace Tortabex.Data.Common
{
    /// <summary>
    /// Represente un delegué sans parametres
    /// </summary>
    public delegate void ParameterLessDelegate();
}
