namespace SyvoTra.Helpers
{
    /// <summary>
    /// Base of the view models that talk to each other through vmMediator. A view model sets
    /// mediator (usually to vmMediator.Instance) before it sends; until then Send does nothing.
    /// </summary>
    public abstract class vmColleague
    {
        protected vmMediator mediator;

        public void Send(vmMediatorConstant.MSG_TYPE msgType, object data)
        {
            if (mediator != null)
                mediator.Send(msgType, data, this);
        }
    }
}
