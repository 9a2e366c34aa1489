//**********************************************************
// Role: la vue avancée d'un adaptative value tracker: la même valeur, que l'on peut
// imposer, et le delta manager qui règle son pas.
//**********************************************************
public interface IAdvancedAdaptativeValueTracker : IAdaptativeValueTracker
{
}
