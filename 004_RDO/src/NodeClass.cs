/*
 * Builds tree nodes for a desktop view. IdCardsNode makes a root with icon 4; given an IdCards
 * group, it adds one IdCardNode child for each IdCard entry, and each child shows icon 5 and its
 * card's text.
 */
using System.Windows.Forms;
using RDO.Data;
using RDO.Data.Types;
using RDO;


public sealed class IdCardsNode : TreeNode {
	public IdCardsNode() {
		Text      = "Рабочий стол";
		Expand();
		SelectedImageIndex = 4;
		StateImageIndex    = 4;
		ImageIndex         = 4;
	}

	public IdCardsNode(IdCards group) {
		Text = "Рабочий стол";
		Expand();
		SelectedImageIndex = 4;
		StateImageIndex    = 4;
		ImageIndex         = 4;
		if(group.Nodes == null) return;
		if(group.Nodes.Count != 0)
			for(int index = 0; index < group.Nodes.Count; index++)
				if(group.Nodes[index].GetType() == typeof (IdCard)) {
					IdCardNode cardNode = new IdCardNode((IdCard)group.Nodes[index]);
					Nodes.Add(cardNode);
				}
	}
}

public sealed class IdCardNode : TreeNode {
	private IdCard card = new IdCard();

	public IdCardNode(IdCard card) {
		SetCard(card);
		SelectedImageIndex = 5;
		StateImageIndex    = 5;
		ImageIndex         = 5;
	}

	public IdCard GetCard() {
		return card;
	}

	public void SetCard(IdCard card) {
		Text      = card.Text;
		this.card = card;
	}
}
