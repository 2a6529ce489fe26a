namespace ZServer.Game
{
    // Base of the per-map managers: the map's data and the balance settings.
    public class BaseGameManager
    {
        protected ZGameData d;

        protected Config config
        {
            get { return Data.config; }
        }

        public BaseGameManager(ZGameData d)
        {
            this.d = d;
        }
    }
}
