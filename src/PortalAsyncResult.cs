/*
 * Carries the outcome of a portal request as an IAsyncResult: the portal, its ChatResponse, the
 * caller's state, an error slot, and two callbacks that callers set and read. A new result starts
 * out both completed and completed synchronously. MarkPending reopens it and MarkCompleted closes
 * it again.
 */
using System;
using ZalroRio;

class PortalAsyncResult : IAsyncResult
{
	ChatPortal _portal;
	private ChatResponse _response;
	private object _userState;
	private bool _isCompleted;
	private bool _completedSynchronously;
	private AsyncCallback _userCallback;
	private AsyncCallback _completeCallback;

	private Exception _err;

	internal PortalAsyncResult(ChatPortal portal, ChatResponse res, object state)
	{
		_portal = portal;
		_response = res;
		_userState = state;
		_isCompleted = true;
		_completedSynchronously = true;
	}

	public ChatPortal Portal
	{
		get
		{
			return _portal;
		}
	}

	public AsyncCallback CompleteCallback
	{
		get
		{
			return _completeCallback;
		}
		set
		{
			_completeCallback = value;
		}
	}

    public AsyncCallback Callback
    {
        get
        {
            return _userCallback;
        }
        set
        {
            _userCallback = value;
        }
    }


	internal void MarkCompleted()
	{
		_isCompleted = true;
	}

	/// <summary>
	/// Clears both flags, so a result later finished by MarkCompleted reports
	/// CompletedSynchronously as false.
	/// </summary>
	internal void MarkPending()
	{
		_isCompleted = false;
		_completedSynchronously = false;
	}

	#region IAsyncResult Members

	public Exception Error
	{
		get
		{
			return _err;
		}
		set
		{
			_err = value;
		}
	}

	public ChatResponse Response
	{
		get
		{
			return _response;
		}
	}

	public object AsyncState
	{
		get
		{
			return _userState;
		}
	}

	public bool IsCompleted
	{
		get
		{
			return _isCompleted;
		}
	}

	public bool CompletedSynchronously
	{
		get
		{
			return _completedSynchronously;
		}
	}

	/// <summary>
	/// Throws on every read, so completion has to be learned from IsCompleted instead of a wait
	/// handle.
	/// </summary>
	public System.Threading.WaitHandle AsyncWaitHandle
	{
		get
		{
			throw new NotSupportedException();
		}
	}
	#endregion
}
